/*
 * Defines the periodic keep-alive message sent to JsBridge clients.
 */
namespace TORMEVEL.JsBridgeConnector
{
    class HeartBeatMessage: JsBridgeMessage
    {
        public HeartBeatMessage()
        {
            MessageType = "heartbeat";
        }
    }
}
