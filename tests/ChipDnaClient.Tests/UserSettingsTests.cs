/*
 * Checks how UserSettings reads, validates and writes client.config.xml. Each test either writes
 * the file or leaves it absent, then builds UserSettings, which loads the file when it is
 * constructed, changes properties and calls SaveSettings. A second instance built afterwards reads
 * the saved file back, which proves the round trip. Validation messages are read through the
 * string indexer, keyed by property name.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using com.Zaltavex.ChipDnaClientGui.DataObjects;
using Xunit;

namespace ChipDnaClient.Tests
{
    /// <summary>
    /// The GUI's settings live in client.config.xml in the working directory, so these tests run
    /// alone, each in its own temporary working directory, under a pinned culture.
    /// </summary>
    [CollectionDefinition("Working directory", DisableParallelization = true)]
    public class WorkingDirectoryCollection
    {
    }

    /// <summary>
    /// xUnit builds and disposes a new test class instance for each test, so this constructor and
    /// Dispose bracket every test.
    /// </summary>
    public abstract class InTempWorkingDirectory : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so these capture the directory and
        /// culture before they are replaced, and Dispose can restore them.
        /// </summary>
        private readonly string _previousDirectory = Environment.CurrentDirectory;
        private readonly CultureInfo _previousCulture = Thread.CurrentThread.CurrentCulture;
        protected readonly string Directory = Path.Combine(Path.GetTempPath(), "chipdna-gui-" + Guid.NewGuid().ToString("N"));

        protected InTempWorkingDirectory()
        {
            // Qualified because the Directory field hides the System.IO.Directory type inside this
            // class.
            System.IO.Directory.CreateDirectory(Directory);
            Environment.CurrentDirectory = Directory;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-GB");
        }

        protected string ConfigFile => Path.Combine(Directory, "client.config.xml");

        public void Dispose()
        {
            // The working directory is moved back before the delete, since a directory that is
            // still current may not be removable.
            Environment.CurrentDirectory = _previousDirectory;
            Thread.CurrentThread.CurrentCulture = _previousCulture;
            System.IO.Directory.Delete(Directory, true);
        }
    }

    [Collection("Working directory")]
    public class UserSettingsTests : InTempWorkingDirectory
    {
        [Fact]
        public void Settings_are_loaded_from_the_config_file_and_changes_saved_back()
        {
            // Log size, timeout and refunds differ from their defaults of 200, 90 and true, so
            // matching values below can only have come from the file.
            File.WriteAllText(ConfigFile, "<ChipDnaClient><TerminalId>12345678</TerminalId><ServerAddress>127.0.0.1</ServerAddress>"
                + "<ServerPort>1869</ServerPort><MaxLogSize>50</MaxLogSize><ChipDnaTimeout>60</ChipDnaTimeout>"
                + "<RefundsEnabled>false</RefundsEnabled><DefaultAmount>0.25</DefaultAmount></ChipDnaClient>");

            var settings = new UserSettings();
            Assert.Equal(("12345678", "127.0.0.1", 1869, "50", "60", false, 0.25),
                (settings.TerminalId, settings.ServerAddress, settings.ServerPort, settings.MaxLogSize, settings.ChipDnaTimeout, settings.RefundsEnabled, settings.DefaultAmount));

            // The settings treat this ID as the lite terminal ID, as asserted after the reload,
            // and that is what lets the email address be kept on saving.
            settings.TerminalId = "99992000";
            settings.ServerPortString = "1870";
            settings.DefaultAmount = 1.5;
            settings.EmailAddress = "integrator@example.com";
            settings.SaveSettings();

            Assert.True(settings.ClientReloadRequired);
            var reloaded = new UserSettings();
            Assert.Equal(("99992000", 1870, 1.5, "integrator@example.com"), (reloaded.TerminalId, reloaded.ServerPort, reloaded.DefaultAmount, reloaded.EmailAddress));
            Assert.True(reloaded.IsChipDnaLiteTerminalId);
        }

        [Fact]
        public void Without_a_config_file_the_defaults_are_used_and_saving_writes_them_all()
        {
            var settings = new UserSettings();
            Assert.Equal(("", "127.0.0.1", 1869, "200", "90", true, 0.25),
                (settings.TerminalId, settings.ServerAddress, settings.ServerPort, settings.MaxLogSize, settings.ChipDnaTimeout, settings.RefundsEnabled, settings.DefaultAmount));

            Assert.True(settings.SaveSettings());

            var saved = File.ReadAllText(ConfigFile);
            // TerminalId is matched without its closing bracket because the empty value may be
            // written as either an empty or a self-closing element.
            foreach (var element in new[] { "<TerminalId", "<ServerAddress>127.0.0.1<", "<ServerPort>1869<", "<MaxLogSize>200<", "<RefundsEnabled>True<", "<DefaultAmount>0.25<", "<ChipDnaTimeout>90<" })
                Assert.Contains(element, saved);

            // A file that can't be written is reported.
            File.Delete(ConfigFile);
            // A directory at the file's path makes the write fail, and SaveSettings reports this
            // by returning false.
            System.IO.Directory.CreateDirectory(ConfigFile);
            Assert.False(settings.SaveSettings());
        }

        [Fact]
        public void An_email_address_is_kept_only_for_the_lite_terminal_id()
        {
            // 12345678 is not the lite ID, so the saved file must lose the email address.
            File.WriteAllText(ConfigFile, "<ChipDnaClient><TerminalId>12345678</TerminalId><EmailAddress>integrator@example.com</EmailAddress></ChipDnaClient>");

            new UserSettings().SaveSettings();

            Assert.DoesNotContain("EmailAddress", File.ReadAllText(ConfigFile));
        }

        [Fact]
        public void Invalid_values_are_refused_with_a_message_and_block_saving_until_corrected()
        {
            var settings = new UserSettings { TerminalId = "12345678" };

            settings.TerminalId = "";
            // 70000 exceeds 65535, 5 is under the log size minimum of 10, and 0 is not above zero.
            settings.ServerPortString = "70000";
            settings.MaxLogSize = "5";
            settings.ChipDnaTimeout = "0";
            settings.EmailAddress = "not an address";
            settings.DefaultAmount = -1;

            Assert.Equal("A Terminal ID must be specified.", settings["TerminalId"]);
            Assert.Equal("Port must be between 0 and 65535", settings["ServerPortString"]);
            Assert.Equal("The Log Size must be a minimum of 10", settings["MaxLogSize"]);
            Assert.Equal("The Timeout must be a greater than 0", settings["ChipDnaTimeout"]);
            Assert.Equal("Email address doesn't appear to be valid", settings["EmailAddress"]);
            // Refused values are not stored: each property keeps its previous value, defaults
            // included.
            Assert.Equal(("12345678", 1869, "200", "90", 0.25), (settings.TerminalId, settings.ServerPort, settings.MaxLogSize, settings.ChipDnaTimeout, settings.DefaultAmount));
            Assert.False(settings.CanSaveSettings);
            Assert.False(settings.CanSaveEmailAddress);

            settings.TerminalId = "1";
            settings.ServerPortString = "1870";
            settings.MaxLogSize = "10";
            settings.ChipDnaTimeout = "30";

            // The email address is still invalid here, so its message does not block
            // CanSaveSettings.
            Assert.True(settings.CanSaveSettings);
            Assert.Null(settings["TerminalId"]);
        }
    }
}
