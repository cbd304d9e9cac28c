/*
 * Handles a restart request from the kiosk shell by rebooting the machine after 10 seconds. The
 * log is flushed first, for up to 500 ms. The wait and the reboot run on a background task, so the
 * handler returns at once and the socket is not blocked.
 */
using log4net;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace TORMEVEL.KioskGuiConnector
{
    internal class RestartKioskMessageHandler : MessageHandler<TORMEVEL.Contracts.Service.Messages.RestartKioskMessage>
    {
        static readonly ILog Log = LogManager.GetLogger(typeof(RestartKioskMessageHandler));

        public override Task Handle(global::TORMEVEL.Contracts.Service.Messages.RestartKioskMessage message, KioskAppSocket socket)
        {
            TimeSpan delay = TimeSpan.FromSeconds(10);
            Log.Info("RestartKioskMessage received from Shell. Kiosk restarting in 10 seconds...");

            // Gives buffered log entries up to 500 ms to be written before the machine goes down.
            log4net.LogManager.Flush(500);

            Task.Factory.StartNew(() =>
            {
                Thread.Sleep(delay);
                // shutdown.exe with -r -t 0 restarts Windows with no further delay.
                Process.Start("shutdown.exe", "-r -t 0");
            });
            return Task.FromResult(true);
        }
    }
}
