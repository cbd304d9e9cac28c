/*
 * Checks that the shared ConfigurationHelper instance reloads its settings from a config file and
 * reports invalid settings through ErrorOnLoad and ErrorOnLoadMessage. Both tests give the
 * singleton a fresh UserSettings before reloading, so neither depends on what another test left on
 * it.
 */
using System.IO;
using com.Zaltavex.ChipDnaClientGui;
using com.Zaltavex.ChipDnaClientGui.DataObjects;
using Xunit;

namespace ChipDnaClient.Tests
{
    /// <summary>
    /// xUnit runs the tests of one named collection one at a time, never in parallel with each
    /// other.
    /// </summary>
    [Collection("Working directory")]
    public class ConfigurationHelperTests : InTempWorkingDirectory
    {
        [Fact]
        public void Reloading_takes_over_the_current_settings_for_the_client()
        {
            // The file is written before the reload, and the test expects its values to be read
            // from it. Port, log size and timeout come back as numbers, while DefaultAmount stays
            // the text "2.5".
            File.WriteAllText(ConfigFile, "<ChipDnaClient><TerminalId>12345678</TerminalId><ServerAddress>127.0.0.1</ServerAddress>"
                + "<ServerPort>1870</ServerPort><MaxLogSize>50</MaxLogSize><ChipDnaTimeout>60</ChipDnaTimeout><DefaultAmount>2.5</DefaultAmount><RefundsEnabled>true</RefundsEnabled></ChipDnaClient>");
            var helper = ConfigurationHelper.Instance;
            // A fresh UserSettings clears whatever values an earlier test left on the singleton.
            helper.currentSettings = new UserSettings();

            helper.ReloadSettings();

            Assert.False(helper.ErrorOnLoad);
            Assert.Equal(("12345678", "127.0.0.1", 1870, 50, 60, "2.5", true),
                (helper.TerminalId, helper.ServerAddress, helper.ServerPort, helper.MaxStatusLogSize, helper.ChipDnaTimeout, helper.DefaultAmount, helper.RefundEnabled));
        }

        [Fact]
        public void A_missing_terminal_id_or_a_port_out_of_range_is_reported_after_reloading()
        {
            var helper = ConfigurationHelper.Instance;
            helper.currentSettings = new UserSettings();

            // No config file is written in this test. With an empty UserSettings, the missing
            // terminal id is the error the test expects to be reported.
            helper.ReloadSettings();
            Assert.Equal("A Terminal ID must be specified in the settings.", helper.ErrorOnLoadMessage);

            helper.currentSettings.TerminalId = "12345678";
            // 70000 is above 65535, the largest port number, so the range check fails. 1869 then
            // lies inside the range and clears the error.
            helper.currentSettings.ServerPort = 70000;
            helper.ReloadSettings();
            Assert.Equal("A Server Port between 0 and 65535 must be specified in the settings.", helper.ErrorOnLoadMessage);

            helper.currentSettings.ServerPort = 1869;
            helper.ReloadSettings();
            Assert.False(helper.ErrorOnLoad);
        }
    }
}
