using System;
using System.Threading.Tasks;

namespace TORMEVEL.Contracts.Interfaces
{
    /// <summary>
    /// Link from the host to the kiosk user interface.
    /// </summary>
    public interface IGuiConnector
    {
        /// <summary>
        /// The message is typed as object, so any serializable payload can be broadcast.
        /// </summary>
        Task BroadcastAsync(object message);
        /// <summary>
        /// Settable by consumers, so any holder of this interface can change the flag.
        /// </summary>
        bool PurchaseIsOngoing { get; set; }
        /// <summary>
        /// Allows a consumer to specify a function ran when purchase is ended.
        /// </summary>
        /// <param name="t">The function to call when the PurchaseHasEnded event is fired, a Task containing the callback function</param>
        /// <param name="runOnce">true if the event should only be run once.</param>
        void AddPurchaseHasEndedEvent(Func<Task> t, bool runOnce);
    }
}
