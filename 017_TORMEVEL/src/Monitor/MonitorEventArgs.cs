/*
 * Holds one monitor notification as event data: a sender name, a free-text message and a kind
 * taken from a fixed list of printer, touch display and terminal conditions. All three are set
 * once in the constructor and are read-only afterwards.
 */
using System;

namespace TORMEVEL.Monitor
{
    public class MonitorEventArgs : EventArgs
    {
        /// <summary>
        /// Members take the values 0 upward in declaration order. Inserting a member therefore
        /// changes the number of every later member, which matters wherever that number is stored
        /// or sent.
        /// </summary>
        public enum Type
        {
            Heartbeat,
            KioskPrinterOutOfPaper,
            KioskPrinterPaperRefilled,
            RestaurantPrinterOutOfPaper,
            RestaurantPrinterPaperRefilled,
            TouchDisplayNotResponding,
            KioskPrinterCoverOpen,
            KioskPrinterCoverClosed,
            RestaurantPrinterCoverOpen,
            RestaurantPrinterCoverClosed,
            KioskPrinterCutterError,
            RestaurantPrinterCutterError,
            KioskPrinterOffline,
            RestaurantPrinterOffline,
            KioskPrinterOverTempError,
            RestaurantPrinterOverTempError,
            KioskPrinterFatalError,
            RestaurantPrinterFatalError,
            KioskPrinterOnline,
            RestaurantPrinterOnline,
            TerminalOffline,
            TerminalOnline,
            TerminalFatalError,
            TerminalRecoveredFromFatalError,
            TerminalCardInserted,
            TerminalCardRemoved
        }

        public MonitorEventArgs(string sender, string message, Type messageType)
        {
            Sender = sender;
            Message = message;
            MessageType = messageType;
        }

        public string Message { get; }
        public Type MessageType { get; }
        public string Sender { get; }
    }
}
