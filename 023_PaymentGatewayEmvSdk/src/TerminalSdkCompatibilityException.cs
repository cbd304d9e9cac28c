using System;
using System.Collections.Generic;

namespace PaymentGateway.EmvSdk
{
    /// <summary>
    /// The terminal's configuration, this SDK or the terminal's RBA is too old for the others;
    /// ConfigErrors says which.
    /// </summary>
    public class TerminalSdkCompatibilityException : Exception
    {
        public enum ConfigError
        {
            DeviceConfigIsTooOld,
            SdkIsTooOld,
            RbaIsTooOld
        }

        public List<ConfigError> ConfigErrors { get; private set; }

        public TerminalSdkCompatibilityException(string message, List<ConfigError> configErrors) : base(message)
        {
            ConfigErrors = configErrors;
        }
    }
}
