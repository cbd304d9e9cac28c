namespace TORMEVEL.JsBridgeConnector
{
    /// <summary>
    /// Message bean which should be used for communication with JsBridge instances.
    /// Outgoing messages must have a MessageType defined. This is a string. This can
    /// also be implemented in subclasses that bundle needed information together.
    /// For an example, see the ScannerCodeScannedMessage class.
    /// </summary>
    public class JsBridgeMessage
    {
        /// <summary>
        /// Serialized as-is by Json.NET; the receiver routes on this string.
        /// </summary>
        public string MessageType { get; set; }
    }
}
