/*
 * Turns the "OrderPlaced" and "OrderPlacementFailed" device method calls into two observable
 * streams. StartListening registers both methods on the IoT Hub connector. Each handler reads the
 * JSON body into its options type and pushes it into a private Subject. Subscribers read those
 * Subjects through the OrderPlaced and OrderPlacementFailed properties. A plain Subject does not
 * replay, so a subscriber only receives values pushed after it subscribes.
 */
using TORMEVEL.Contracts.Functions;
using TORMEVEL.IoTHub;
using log4net;
using Microsoft.Azure.Devices.Client;
using Newtonsoft.Json;
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;

namespace TORMEVEL.MethodCallHandlers
{
    public class OrderPlacementResponseDeviceMethodHandler : IMethodCallHandler
    {
        IIoTHubConnector _iotHubConnector;
        /// <summary>
        /// Each Subject is the sink its device method handler writes to and the source its public
        /// property exposes. Both are created once per instance and are never completed in this
        /// class.
        /// </summary>
        private Subject<OrderPlacedOptions> _orderPlacedSubject = new Subject<OrderPlacedOptions>();
        private Subject<OrderPlacementFailedOptions> _orderPlacementFailedSubject = new Subject<OrderPlacementFailedOptions>();
        private static readonly ILog Log = LogManager.GetLogger(typeof(OrderPlacementResponseDeviceMethodHandler));

        public OrderPlacementResponseDeviceMethodHandler(IIoTHubConnector iotHubConnector)
        {
            _iotHubConnector = iotHubConnector;
        }

        public async Task StartListening()
        {
            // register handler for "OrderPlaced" method (forwards call to subscribers)
            await _iotHubConnector.RegisterDeviceMethodHandler("OrderPlaced", context =>
            {
                // OnNext runs subscribers synchronously, so exceptions from parsing the body or
                // from a subscriber land here. They are logged and swallowed, and the caller still
                // gets 200.
                try
                {
                    var options = JsonConvert.DeserializeObject<OrderPlacedOptions>(context.Body);
                    _orderPlacedSubject.OnNext(options);
                }
                catch (Exception e)
                {
                    Log.Error("Exception occured while trying to handle the 'OrderPlaced' function call", e);
                }
                return Task.FromResult(new MethodResponse(200));
            });

            // register handler for "OrderPlacementFailed" method (forwards call to subscribers)
            await _iotHubConnector.RegisterDeviceMethodHandler("OrderPlacementFailed", context =>
            {
                // Same pattern as above: failures are logged and the reply is 200 whatever
                // happened.
                try
                {
                    var options = JsonConvert.DeserializeObject<OrderPlacementFailedOptions>(context.Body);
                    _orderPlacementFailedSubject.OnNext(options);
                }
                catch (Exception e)
                {
                    Log.Error("Exception occured while trying to handle the 'OrderPlacementFailed' function call", e);
                }
                return Task.FromResult(new MethodResponse(200));
            });
        }

        public IObservable<OrderPlacedOptions> OrderPlaced
        {
            get
            {
                // AsObservable hides the Subject, so consumers can subscribe but cannot push
                // values or complete the stream.
                return _orderPlacedSubject.AsObservable();
            }
        }

        public IObservable<OrderPlacementFailedOptions> OrderPlacementFailed
        {
            get
            {
                return _orderPlacementFailedSubject.AsObservable();
            }
        }
    }
}
