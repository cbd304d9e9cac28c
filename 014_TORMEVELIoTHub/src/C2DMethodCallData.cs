/*
 * Carries the request id, method name, body and target device id of one incoming method call.
 */
namespace TORMEVEL.IoTHub
{
    public class C2DMethodCallData
    {
        public string RequestId { get; set; }
        public string MethodName { get; set; }
        public string Body { get; set; }
        public string DeviceId { get; set; }
    }
}
