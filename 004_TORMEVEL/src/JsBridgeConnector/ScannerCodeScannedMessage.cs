/*
 * JsBridge message that carries a scanned code under the type "scanner/code-scanned".
 */
namespace TORMEVEL.JsBridgeConnector
{
    public class ScannerCodeScannedMessage : JsBridgeMessage
    {
        public ScannerCodeScannedMessage()
        {
            MessageType = "scanner/code-scanned";
        }

        public string Code { get; set; }
    }
}
