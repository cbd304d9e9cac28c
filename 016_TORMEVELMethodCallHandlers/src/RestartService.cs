/*
 * Handles a "RestartService" device method by ending the process so that an outside restart
 * mechanism can bring it back. The body is read as a MaintenanceMessage only for its ForceAction
 * flag. The reply is returned at once, while the restart logic runs on a background task. That
 * task either waits for the current purchase to end or exits after a fixed delay.
 */
using TORMEVEL.Contracts.Interfaces;
using TORMEVEL.Contracts.Service.Messages;
using TORMEVEL.Exceptions;
using TORMEVEL.IoTHub;
using log4net;
using Microsoft.Azure.Devices.Client;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace TORMEVEL.MethodCallHandlers
{
    public class RestartService : IMethodCallHandler
    {
        IIoTHubConnector _iotHubConnector;
        IGuiConnector _gui;

        private static readonly ILog Log = LogManager.GetLogger(typeof(RestartService));
        
        public RestartService(IIoTHubConnector iotHubConnector, IGuiConnector guiConnector)
        {
            _iotHubConnector = iotHubConnector;
            _gui = guiConnector;
        }

        public async Task StartListening()
        {
            await _iotHubConnector.RegisterDeviceMethodHandler("RestartService", payload =>
            {
                var options = JsonConvert.DeserializeObject<MaintenanceMessage>(payload.Body);
                return RestartWhenPurchaseHasEnded(_gui, options.ForceAction);
            });
            Log.Debug("Restartservice methodcall listening");
        }

        private static Task<MethodResponse> RestartWhenPurchaseHasEnded(IGuiConnector _gui, bool forceAction)
        {
            // The same value drives the wait before exit and the reply text, for example "Service
            // restarting in 10 seconds.".
            TimeSpan delay = TimeSpan.FromSeconds(10);

            Task.Factory.StartNew(() =>
            {
                if (_gui.PurchaseIsOngoing == true && forceAction == false)
                {
                    // If a purchase is ongoing and the restart is not forced, no exit happens
                    // here. Instead, a callback that throws RestartException is queued to run when
                    // the purchase ends.
                    _gui.AddPurchaseHasEndedEvent(() => { throw new RestartException("Restart requested"); }, true);
                }
                else
                {
                    Task.Delay(delay).Wait();
                    ExitProcess();
                }
            });
            var methodResult = "{\"result\":\"Service restarting in " + delay.TotalSeconds.ToString() + " seconds.\"}";
            Log.Info($"Service restarting in {delay.TotalSeconds} seconds");
            
            return Task.FromResult(new MethodResponse(Encoding.UTF8.GetBytes(methodResult), 200));
        }

        public static void ExitProcess()
        {
            Log.Info("Exiting service with exitcode 1. This requires the service to be set up with recovery options for restart.");
            // Waits up to 1 millisecond for log4net to flush buffered appenders, so the exit
            // message above can be written before the process ends.
            log4net.LogManager.Flush(1);
            // In an interactive session, a new copy of the entry executable is started before
            // exiting. Exit code 1 marks the exit as a failure.
            if (Environment.UserInteractive)
            {
                Process.Start(Assembly.GetEntryAssembly().Location);
            }
            Environment.Exit(1);
        }
    }
}
