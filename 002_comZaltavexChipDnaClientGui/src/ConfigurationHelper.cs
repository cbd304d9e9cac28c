/*
 * Loads application settings into one process-wide instance, copying them from a UserSettings
 * object into read-only properties. The instance is created on first access of Instance through a
 * nested static holder, whose initializer runs the constructor, which builds the UserSettings and
 * calls LoadSettings. LoadSettings stops at the first missing or out-of-range required value and
 * stores a resource message, which ErrorOnLoad reports. ReloadSettings clears that message before
 * loading again.
 */
using com.Zaltavex.ChipDnaClientGui.Properties;

namespace com.Zaltavex.ChipDnaClientGui
{
    public class ConfigurationHelper
    {
        public const int MinStatusLogSize = 10;
        public const int DefaultMaxStatusLogSize = 200;
        private const decimal DefaultAmountLoadError = 0.25m;
        /// <summary>
        /// Settings windows bind to this object directly; the copied properties below only follow
        /// its changes when ReloadSettings runs.
        /// </summary>
        public DataObjects.UserSettings currentSettings;

        private ConfigurationHelper() {
            currentSettings = new DataObjects.UserSettings();
            LoadSettings();
        }
        public static ConfigurationHelper Instance => ConfigurationHelperCreator.Instance;
        
        public bool ErrorOnLoad => !string.IsNullOrEmpty(ErrorOnLoadMessage);

        public string ErrorOnLoadMessage { get; private set; }

        public string TerminalId { get; private set; }

        public string ServerAddress { get; private set; }

        public int ServerPort { get; private set; }

        public bool RefundEnabled { get; private set; }

        public int MaxStatusLogSize { get; private set; }

        public string ReceiptLocation { get; private set; }

        public int ChipDnaTimeout { get; private set; }

        public string DefaultAmount { get; private set; }

        public string IntergatorEmailAddress { get; private set; }

        public void ReloadSettings()
        {
            // Cleared first because LoadSettings only sets the message on failure; without this,
            // an earlier error would remain after the settings were corrected.
            ErrorOnLoadMessage = string.Empty;

            LoadSettings();
        }

        #region Private methods

        private static class ConfigurationHelperCreator
        {
            internal static ConfigurationHelper Instance => instance;
            private static readonly ConfigurationHelper instance = new ConfigurationHelper();
        }

        private void LoadSettings()
        {
            RefundEnabled = true;
            MaxStatusLogSize = DefaultMaxStatusLogSize;
            RefundEnabled = currentSettings.RefundsEnabled;

            // A MaxLogSize that is not an integer keeps the default of 200 set above; an
            // unparsable ChipDnaTimeout keeps the value from the last load, or 0 on the first.
            if (int.TryParse(currentSettings.MaxLogSize, out int logSize))
            {
                MaxStatusLogSize = logSize;
            }

            ReceiptLocation = currentSettings.ReceiptLocation;

            if (int.TryParse(currentSettings.ChipDnaTimeout, out int timeout))
            {
                ChipDnaTimeout = timeout;
            }

            DefaultAmount = currentSettings.DefaultAmount.ToString();

            TerminalId = currentSettings.TerminalId;
            ServerAddress = currentSettings.ServerAddress;
            ServerPort = currentSettings.ServerPort;
            IntergatorEmailAddress = currentSettings.EmailAddress;

            // Checks run in order and return at the first failure, so only one message is kept: an
            // empty TerminalId takes precedence over a bad address or port.
            if (string.IsNullOrEmpty(TerminalId))
            {
                ErrorOnLoadMessage = Resources.SettingsTerminalIdRequired;
                return;
            }

            if (string.IsNullOrEmpty(ServerAddress))
            {
                ErrorOnLoadMessage = Resources.AppSettingsServerAddressRequired;
                return;
            }

            // valid port is 0-65535
            if (ServerPort < 0 || ServerPort > 0xFFFF)
            {
                ErrorOnLoadMessage = Resources.AppSettingsServerPortRequired;
                return;
            }

        }
        #endregion
    }
}
