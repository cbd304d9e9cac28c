using TORMEVEL.Integrations.Nets.Protocols.Results;

namespace TORMEVEL.Integrations.Nets.Protocols
{
    /// <summary>
    /// Defines the basic functionality of a Nets protocol command result containing information about:
    /// terminal vendor, success and potentially error information 
    /// </summary>
    public abstract class CommandResult<TType> : ICommandResult where TType : ICommandResult, new()
    {
        public virtual string TerminalVendor { get; set; }
        public virtual bool Success { get; set; }
        public virtual ErrorCondition Error { get; set; }

        /// <summary>
        /// Convenience method to quickly return a failed command result
        /// </summary>
        /// <param name="error">The error condition</param>
        public static TType Failure(ErrorCondition error)
        {
            TType result = new TType()
            {
                Success = false,
                Error = error
            };

            return result;
        }

        public override string ToString() => $"{TerminalVendor} :: {typeof(TType)} - Success: {Success} - Error: {Error}";
    }
}
