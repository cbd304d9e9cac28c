/*
 * Starts the real console client with each broken configuration and expects exit code 1 and the
 * matching message in its output. The cases are no credentials, no API key for a Pos ID, a
 * Terminal ID together with a Pos ID or an API key, a port that is not a number, and XML that is
 * not well formed.
 */
using Xunit;

namespace ChipDnaClient.Tests
{
    /// <summary>
    /// Same collection name as ClientTests, so xUnit runs the two classes one after the other; both
    /// write the one client.config.xml beside the executable.
    /// </summary>
    [Collection("ChipDNA console client")]
    public class ClientAppTests
    {
        [Theory]
        [InlineData("<ChipDnaClient Server=\"127.0.0.1:1869\" />", "Config file does not contain valid credentials")]
        [InlineData("<ChipDnaClient PosId=\"POS1\" />", "No API Key has been passed to the client.")]
        [InlineData("<ChipDnaClient TerminalId=\"21345678\" PosId=\"POS1\" ApiKey=\"k\" />", "Both Terminal ID and Pos ID passed to client")]
        [InlineData("<ChipDnaClient TerminalId=\"21345678\" ApiKey=\"k\" />", "Both Terminal ID and API Key passed to client")]
        [InlineData("<ChipDnaClient TerminalId=\"21345678\" Server=\"127.0.0.1:18x9\" />", "Unable to parse port input 18x9")]
        [InlineData("<ChipDnaClient TerminalId=\"21345678\"", "Failed to load configuration file")]
        public void Start_rejects_invalid_settings_with_its_message(string config, string message)
        {
            using (var client = new ClientProcess(config))
            {
                // Sends one empty line; ExitCode then allows the client ten seconds to exit on its
                // own.
                client.Type("");

                Assert.Equal(1, client.ExitCode());
                Assert.Contains(message, client.Output);
            }
        }
    }
}
