/*
 * Exposes the BAXI control class through the IBaxiController interface and adds logging around
 * opening and closing the terminal connection. Every interface property, event and command is an
 * explicit implementation that forwards to the inherited member of the same name. Setting a
 * property through the interface therefore changes the base control's own state directly. Open and
 * Close call the base versions, log the COM port and the outcome, and return the base result code.
 * A result of 1 is logged as success and any other value as failure.
 */
using BBS.BAXI;
using log4net;
using System;
using System.Threading;

namespace TORMEVEL.Integrations.Nets.Protocols.Baxi
{
    public class BaxiController : BaxiCtrl, IBaxiController, IDisposable
    {
        /// <summary>
        /// Logger for this type; in this class only Open and Close write to it.
        /// </summary>
        private readonly ILog _log = LogManager.GetLogger(typeof(BaxiController));
        #region Implementation of IBaxiController

        /// <summary>
        /// Settings pass straight through to the base control, with no conversion, range check or
        /// validation here. The int flags keep whatever meaning and allowed values the base control
        /// gives them.
        /// </summary>
        int IBaxiController.AutoGetCustomerInfo { get => this.AutoGetCustomerInfo; set => this.AutoGetCustomerInfo = value; }
        int IBaxiController.BaudRate { get => this.BaudRate; set => this.BaudRate = value; }
        int IBaxiController.ComPort { get => this.ComPort; set => this.ComPort = value; }
        int IBaxiController.CutterSupport { get => this.CutterSupport; set => this.CutterSupport = value; }
        string IBaxiController.DeviceString { get => this.DeviceString; set => this.DeviceString = value; }
        int IBaxiController.DisplayWidth { get => this.DisplayWidth; set => this.DisplayWidth = value; }
        string IBaxiController.HostIpAddress { get => this.HostIpAddress; set => this.HostIpAddress = value; }
        int IBaxiController.HostPort { get => this.HostPort; set => this.HostPort = value; }
        int IBaxiController.IndicateEotTransaction { get => this.IndicateEotTransaction; set => this.IndicateEotTransaction = value; }
        int IBaxiController.LogAutoDeleteDays { get => this.LogAutoDeleteDays; set => this.LogAutoDeleteDays = value; }
        string IBaxiController.LogFilePath { get => this.LogFilePath; set => this.LogFilePath = value; }
        string IBaxiController.LogFilePrefix { get => this.LogFilePrefix; set => this.LogFilePrefix = value; }
        /// <summary>
        /// Read-only. The base control fills these after a method call, and Open reads them right
        /// after base.Open to explain a failure in its log line.
        /// </summary>
        int IBaxiController.MethodRejectCode => this.MethodRejectCode;
        string IBaxiController.MethodRejectInfo => this.MethodRejectInfo;
        string IBaxiController.MsgRouterIpAddress { get => this.MsgRouterIpAddress; set => this.MsgRouterIpAddress = value; }
        int IBaxiController.MsgRouterOn { get => this.MsgRouterOn; set => this.MsgRouterOn = value; }
        int IBaxiController.MsgRouterPort { get => this.MsgRouterPort; set => this.MsgRouterPort = value; }
        int IBaxiController.PowerCycleCheck { get => this.PowerCycleCheck; set => this.PowerCycleCheck = value; }
        int IBaxiController.PrinterWidth { get => this.PrinterWidth; set => this.PrinterWidth = value; }
        string IBaxiController.SerialDriver { get => this.SerialDriver; set => this.SerialDriver = value; }
        int IBaxiController.SocketListener { get => this.SocketListener; set => this.SocketListener = value; }
        string IBaxiController.SocketListenerAddress { get => this.SocketListenerAddress; set => this.SocketListenerAddress = value; }
        int IBaxiController.SocketListenerPort { get => this.SocketListenerPort; set => this.SocketListenerPort = value; }
        /// <summary>
        /// Read-only terminal data exposed as the base control provides it.
        /// </summary>
        byte[] IBaxiController.TerminalDeviceData_TLD => this.TerminalDeviceData_TLD;
        string IBaxiController.TerminalID => this.TerminalID;
        int IBaxiController.TerminalReady { get => this.TerminalReady; set => this.TerminalReady = value; }
        string IBaxiController.TerminalSwVersion => this.TerminalSwVersion;
        string IBaxiController.TermType => this.TermType;
        int IBaxiController.TidSupervision { get => this.TidSupervision; set => this.TidSupervision = value; }
        int IBaxiController.TraceLevel { get => this.TraceLevel; set => this.TraceLevel = value; }
        int IBaxiController.Use2KBuffer { get => this.Use2KBuffer; set => this.Use2KBuffer = value; }
        int IBaxiController.UseDisplayTextID { get => this.UseDisplayTextID; set => this.UseDisplayTextID = value; }
        int IBaxiController.UseExtendedLocalMode { get => this.UseExtendedLocalMode; set => this.UseExtendedLocalMode = value; }
        int IBaxiController.UseSplitDisplayText { get => this.UseSplitDisplayText; set => this.UseSplitDisplayText = value; }
        string IBaxiController.VendorInfoExtended { get => this.VendorInfoExtended; set => this.VendorInfoExtended = value; }
        string IBaxiController.Version => this.Version;

        /// <summary>
        /// Each interface event adds and removes handlers on the base control's own event. A
        /// handler subscribed through the interface is therefore raised by the base control itself,
        /// on whatever thread the base raises it. It can be detached through either the interface
        /// or the class.
        /// </summary>
        event DisplayTextEventHandler IBaxiController.OnDisplayText { add { this.OnDisplayText += value; } remove { this.OnDisplayText -= value; } }
        event BaxiErrorEventHandler IBaxiController.OnError { add { this.OnError += value; } remove { this.OnError -= value; } }
        event JsonReceivedHandler IBaxiController.OnJsonReceived { add { this.OnJsonReceived += value; } remove { this.OnJsonReceived -= value; } }
        event LastFinancialResultEventHandler IBaxiController.OnLastFinancialResult { add { this.OnLastFinancialResult += value; } remove { this.OnLastFinancialResult -= value; } }
        event LocalModeEventHandler IBaxiController.OnLocalMode { add { this.OnLocalMode += value; } remove { this.OnLocalMode -= value; } }
        event PrintTextEventHandler IBaxiController.OnPrintText { add { this.OnPrintText += value; } remove { this.OnPrintText -= value; } }
        event StdRspReceivedHandler IBaxiController.OnStdRsp { add { this.OnStdRsp += value; } remove { this.OnStdRsp -= value; } }
        event TerminalReadyEventHandler IBaxiController.OnTerminalReady { add { this.OnTerminalReady += value; } remove { this.OnTerminalReady -= value; } }
        event TLDReceivedHandler IBaxiController.OnTLDReceived { add { this.OnTLDReceived += value; } remove { this.OnTLDReceived -= value; } }

        /// <summary>
        /// Forwards unchanged. The bool result and the out value come from the base lookup of the
        /// wanted tag inside the given buffer.
        /// </summary>
        bool IBaxiController.GetTLDTag(byte[] wantedTldTag, byte[] tldBuffer, out byte[] wantedTldTagValue)
        {
            return this.GetTLDTag(wantedTldTag, tldBuffer, out wantedTldTagValue);
        }

        /// <summary>
        /// Commands forward as-is and return the base control's int result code. Nothing here logs
        /// or catches exceptions, unlike Open and Close.
        /// </summary>
        int IBaxiController.SendTLD(SendTldArgs args)
        {
            return this.SendTLD(args);
        }

        int IBaxiController.Administration(AdministrationArgs args)
        {
            return this.Administration(args);
        }

        int IBaxiController.TransferAmount(TransferAmountArgs args)
        {
            return this.TransferAmount(args);
        }

        /// <summary>
        /// Returns the base Open code unchanged. An exception is logged at debug level and then
        /// rethrown with a bare throw, which keeps the original stack trace, so callers still see
        /// the failure.
        /// </summary>
        public int Open()
        {
            _log.Debug($"Opening baxi connection (COM {this.ComPort})...");
            int result;
            try
            {
                result = base.Open();
            }
            catch (Exception e)
            {
                _log.Debug($"Failed to open baxi connection due to an exception was thrown", e);
                throw;
            }
            
            
            // Example: a result of 1 logs "Success". Any other value, say 0, logs "Failure"
            // followed by MethodRejectCode and MethodRejectInfo, read immediately after the call.
            _log.Debug($"Baxi connection (COM {this.ComPort}) opened ({(result == 1 ? "Success" : "Failure")}{(result != 1 ? $" - {this.MethodRejectCode} {this.MethodRejectInfo}" : string.Empty)})");
            return result;
        }

        /// <summary>
        /// Other exceptions from the base Close are logged as warnings and not rethrown, so the
        /// method returns 0, the same as a failed close.
        /// </summary>
        public int Close()
        {
            // Starts at 0 so that a caught exception leaves the method reporting failure.
            int result = 0;
            _log.Debug($"Closing baxi connection...");
            
            try
            {
                result = base.Close();
            }
            catch (ThreadAbortException e)
            {
                _log.Warn($"Close raised an {e.GetType()}, attempting to reset...", e);
            }
            catch (Exception e)
            {
                _log.Warn($"Failed to close baxi connection due to an {e.GetType()} was thrown", e);
            }
            // Logs "Success" only when the base returned 1, and "Failure" for any other value,
            // including the 0 left by a caught exception.
            _log.Debug($"Baxi connection closed ({(result == 1 ? "Success" : "Failure")})");
            return result;
        }

        #endregion
    }
}
