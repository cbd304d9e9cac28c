/*
 * Admin request codes sent to the terminal. StatusUpdateCommand uses ClearPrintBuffer and logs its
 * value in hex.
 */
namespace TORMEVEL.Integrations.Nets.Protocols.Baxi.Requests
{
    public enum AdminRequestCode
    {
        PerformReconciliation = 0x3130,
        ClearPrintBuffer = 0x3131,
        CancelRequest = 0x3132,
        SendOfflineTransactions = 0x3138,
        GetOfflineTransactions = 0x313a,
        LastTransactionReceipt = 0x313c,
        LastTransactionResult = 0x313d,
    }
}
