/*
 * Tracks the kiosk GUI sockets and broadcasts messages to the ones that are open. It also holds
 * the PurchaseIsOngoing flag, which the purchase message handlers set. Callbacks registered with
 * AddPurchaseHasEndedEvent are run in order each time PurchaseHasEndedEventAsync is called.
 * Entries flagged runOnce are then removed. TormevelMaintenance uses these callbacks to hold back
 * a kiosk close until the current purchase has ended.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TORMEVEL.Contracts.Interfaces;
using log4net;

namespace TORMEVEL.KioskGuiConnector
{
    internal class GuiConnector: IGuiConnector
    {
        static readonly ILog Log = LogManager.GetLogger(typeof(GuiConnector));

        List<KioskAppSocket> _sockets = new List<KioskAppSocket>();

        /// <summary>
        /// Each entry pairs a callback with its runOnce flag. The constructor's callback is stored
        /// with runOnce false, so it runs after every purchase.
        /// </summary>
        private readonly List<(Func<Task>, bool)> _afterPurchaseTasks = new List<(Func<Task>, bool)>();

        public GuiConnector(Func<Task> afterPurchaseTask = null)
        {
            _afterPurchaseTasks.Add((afterPurchaseTask, false));
        }

        public void AddSocket(KioskAppSocket socket)
        {
            // A socket that already has a connector keeps it. Otherwise this instance becomes the
            // target of its purchase calls.
            if (socket.GuiConnector == null)
            {
                socket.GuiConnector = this;
            }

            Log.Debug("Kiosk socket connected");
            lock (_sockets)
            {
                _sockets.Add(socket);
            }
        }

        public void RemoveSocket(KioskAppSocket socket)
        {
            Log.Debug("Kiosk socket removed");
            lock (_sockets)
            {
                _sockets.Remove(socket);
            }
        }

        public bool IsGuiConnected => _sockets.Any();

        /// <summary>
        /// This method is async void, so callers cannot await it. Each callback is awaited in list
        /// order, and an exception from one is caught so the later callbacks still run.
        /// </summary>
        public async void PurchaseHasEndedEventAsync()
        {
            if (_afterPurchaseTasks.Any())
            {
                foreach (var task in _afterPurchaseTasks)
                {
                    try
                    {
                        await task.Item1();
                    }
                    catch (Exceptions.RestartException)
                    {
                        // A RestartException from a callback ends the process through
                        // RestartService.ExitProcess.
                        TORMEVEL.MethodCallHandlers.RestartService.ExitProcess();
                        Log.Info("Restart exception triggered");
                    }
                    catch (Exception e)
                    {
                        Log.Error("Exception: " + e);
                    }
                }

                // After all callbacks have run, this removes entries whose runOnce flag is set.
                // The index is reset after each removal.
                for (var i = 0; i < _afterPurchaseTasks.Count; i++)
                {
                    if (_afterPurchaseTasks[i].Item2)
                    {
                        _afterPurchaseTasks.RemoveAt(i);
                        i = 0;
                    }
                }
            }
        }

        public void AddPurchaseHasEndedEvent(Func<Task> t, bool runOnce)
        {
            // With runOnce true, t runs at the next purchase end only. With false, it runs at
            // every purchase end.
            _afterPurchaseTasks.Add((t, runOnce));
        }

        public bool PurchaseIsOngoing { set; get; }

        public async Task BroadcastAsync(object message)
        {
            KioskAppSocket[] sockets;
            lock (_sockets)
            {
                sockets = _sockets.ToArray();
            }
            // Only sockets in the Open state receive the message. Sends are awaited one after
            // another, and an exception from one send ends the loop.
            foreach (var kioskAppSocket in sockets.Where(x => x.State == WebSocketSharp.WebSocketState.Open))
            {
                await kioskAppSocket.SendObjectAsync(message);
            }
        }
    }
}
