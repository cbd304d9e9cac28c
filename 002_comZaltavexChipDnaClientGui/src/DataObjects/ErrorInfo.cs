namespace com.Zaltavex.ChipDnaClientGui.DataObjects
{
    /// <summary>
    /// A rejected value and the message that says why.
    /// </summary>
    public class ErrorInfo
    {
        public ErrorInfo(object value, string message)
        {
            Value = value;
            Message = message;
        }

        public object Value { get; private set; }

        public string Message { get; private set; }
    }
}
