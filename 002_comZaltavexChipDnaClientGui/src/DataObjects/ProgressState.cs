/*
 * Lists seven states, None through Update, with None as the default zero value.
 */
namespace com.Zaltavex.ChipDnaClientGui.DataObjects
{
    public enum ProgressState
    {
        None,
        Approved,
        Declined,
        Terminated,
        Cancelled,
        Error,
        Update
    }
}
