/*
 * Writes log messages sent by the kiosk GUI into the service's log4net log, at the level named by
 * the message's Severity.
 */
using TORMEVEL.Contracts.Service.Messages;
using log4net;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TORMEVEL.KioskGuiConnector
{
    internal class GuiLogMessageHandler : MessageHandler<TORMEVEL.Contracts.Service.Messages.GuiLogMessage>
    {
        static readonly ILog Log = LogManager.GetLogger(typeof(GuiLogMessageHandler));

        /// <summary>
        /// Keys are matched exactly and case-sensitively. "Info", "Warning" and "Error" map to
        /// Info, Warn and Error, while a value such as "warning" or "Debug" goes to the else
        /// branch.
        /// </summary>
        private Dictionary<string, Action<string>> _logMessageBySeverityDictionary =
            new Dictionary<string, Action<string>>()
            {
                {
                    "Info", message =>
                    {
                        Log.Info(message);
                        return;
                    }
                },
                {
                    "Warning", message =>
                    {
                        Log.Warn(message);
                        return;
                    }
                },
                {
                    "Error", message =>
                    {
                        Log.Error(message);
                        return;
                    }
                }
            };

        public override Task Handle(GuiLogMessage message, KioskAppSocket socket)
        {
            // A null Severity makes ContainsKey throw ArgumentNullException.
            // KioskAppSocket.OnMessage catches and logs it.
            if (_logMessageBySeverityDictionary.ContainsKey(message.Severity))
            {
                _logMessageBySeverityDictionary[message.Severity](message.Message);
            }
            else
            {
                Log.Warn($"A log message from the GUI arrived, but the severity '{message.Severity}' does not" +
                         $" have a handler. The message was {message.Message}.");
            }
            // All the work is synchronous, so an already completed task is returned.
            return Task.FromResult(true);
        }
    }
}
