/*
 * Exposes a "PerformReconciliation" device method that runs reconciliation on the injected payment
 * handler when that handler supports it. The request body is ignored. Each call checks whether the
 * payment handler implements IReconcilable.
 */
using TORMEVEL.IoTHub;
using log4net;
using Microsoft.Azure.Devices.Client;
using System.Text;
using System.Threading.Tasks;

namespace TORMEVEL.MethodCallHandlers
{
    public class PerformReconciliation : IMethodCallHandler
    {
        IIoTHubConnector _iotHubConnector;
        TORMEVEL.PaymentHandlers.IPaymentHandler _paymentHandler;
        private static readonly ILog Log = LogManager.GetLogger(typeof(PerformReconciliation));
      
        public PerformReconciliation(IIoTHubConnector iotHubConnector, TORMEVEL.PaymentHandlers.IPaymentHandler paymentHandler)
        {
            _iotHubConnector = iotHubConnector;
            _paymentHandler = paymentHandler;
        }

        public async Task StartListening()
        {
            await _iotHubConnector.RegisterDeviceMethodHandler("PerformReconciliation", _ =>
            {
                // When it does, the result's ToString text is wrapped as a JSON result with status
                // 200. For example, a result that prints as OK yields {"result":"OK"}. Otherwise
                // an empty 200 reply is returned, so the status alone does not show whether
                // reconciliation ran.
                if (_paymentHandler is TORMEVEL.PaymentHandlers.IReconcilable hndl)
                {
                    var result = hndl.PerformReconciliation();
                    var responseMsg = "{\"result\":\"" + result.ToString() + "\"}";
                    return Task.FromResult(new MethodResponse(Encoding.UTF8.GetBytes(responseMsg), 200));
                }
                else
                {
                    return Task.FromResult(new MethodResponse(200));
                }
            });
            Log.Debug("PerformReconciliation methodcall listening");
        }
    }
}
