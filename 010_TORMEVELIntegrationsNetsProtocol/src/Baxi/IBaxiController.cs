/*
 * Abstracts the terminal controller. Settable properties configure the serial port, host,
 * message-router and socket-listener connections, logging, and display and printer widths.
 * Read-only properties report the terminal ID, type, software and library versions, device data
 * and method rejection details. Open, Close, Administration, TransferAmount and SendTLD each
 * return an int. Terminal output such as display text, print text, errors and local-mode results
 * is delivered through nine events.
 */
using BBS.BAXI;
using System;

namespace TORMEVEL.Integrations.Nets.Protocols.Baxi
{
    public interface IBaxiController : IDisposable
    {
        int AutoGetCustomerInfo { get; set; }

        int BaudRate { get; set; }

        int ComPort { get; set; }

        int CutterSupport { get; set; }

        string DeviceString { get; set; }

        int DisplayWidth { get; set; }

        string HostIpAddress { get; set; }

        int HostPort { get; set; }

        int IndicateEotTransaction { get; set; }

        int LogAutoDeleteDays { get; set; }

        string LogFilePath { get; set; }

        string LogFilePrefix { get; set; }

        /// <summary>
        /// Read-only, so callers can inspect the rejection code and info here but never set them.
        /// </summary>
        int MethodRejectCode { get; }

        string MethodRejectInfo { get; }

        string MsgRouterIpAddress { get; set; }

        int MsgRouterOn { get; set; }

        int MsgRouterPort { get; set; }

        int PowerCycleCheck { get; set; }

        int PrinterWidth { get; set; }

        string SerialDriver { get; set; }

        int SocketListener { get; set; }

        string SocketListenerAddress { get; set; }

        int SocketListenerPort { get; set; }

        byte[] TerminalDeviceData_TLD { get; }

        string TerminalID { get; }

        int TerminalReady { get; set; }

        string TerminalSwVersion { get; }

        string TermType { get; }

        int TidSupervision { get; set; }

        int TraceLevel { get; set; }

        int Use2KBuffer { get; set; }

        int UseDisplayTextID { get; set; }

        int UseExtendedLocalMode { get; set; }

        int UseSplitDisplayText { get; set; }

        string VendorInfoExtended { get; set; }

        string Version { get; }

        /// <summary>
        /// Each event matches one BaxiEventTypes member by name.
        /// </summary>
        event DisplayTextEventHandler OnDisplayText;
        event BaxiErrorEventHandler OnError;
        event JsonReceivedHandler OnJsonReceived;
        event LastFinancialResultEventHandler OnLastFinancialResult;
        event LocalModeEventHandler OnLocalMode;
        event PrintTextEventHandler OnPrintText;
        event StdRspReceivedHandler OnStdRsp;
        event TerminalReadyEventHandler OnTerminalReady;
        event TLDReceivedHandler OnTLDReceived;

        int Open();

        int Close();

        /// <summary>
        /// Returns a bool and hands the tag value back through the out parameter rather than as the
        /// return value.
        /// </summary>
        bool GetTLDTag(byte[] wantedTldTag, byte[] tldBuffer, out byte[] wantedTldTagValue);

        int SendTLD(SendTldArgs args);

        int Administration(AdministrationArgs args);

        int TransferAmount(TransferAmountArgs args);
    }
}
