// Stand-in for the vendor BAXI control (BBS.BAXI.BaxiCtrl) together with the Nets PIN pad it drives. The pad is a
// device, so this plays it in-process: Open, TransferAmount and Administration return 1 at once and the pad's events
// follow on the control's own thread, in order, computed from the request:
//   Open                  -> OnLocalMode Result 1, OnTerminalReady.
//   TransferAmount        -> OnStdRsp, OnDisplayText, OnTLDReceived STATUS 1013=1 (card in), OnPrintText receipt,
//                            OnTLDReceived STATUS 1013=0 (card out), OnLocalMode with the result fields, OnTerminalReady.
//                            Approved (Result 0) unless the amount's öre part is 13: refused by the card (Result 2,
//                            "3:0"); öre part 99: no answer from the host (OnError 7009, OnLocalMode Result 99).
//   Administration 0x3130 -> reconciliation receipt of the transactions since the last one; 0x3131 -> nothing to
//                            clear; 0x313C -> copy of the last receipt; 0x313D -> OnLastFinancialResult of the last
//                            transaction. Each ends with OnLocalMode Result 1 (2 when there is no last transaction).
using System;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BBS.BAXI
{
    public class BaxiCtrl : IDisposable
    {
        private const string StoreNumber = "100001";
        private readonly object _lock = new object();
        private Task _events = Task.FromResult(0);
        private bool _open;
        private int _stan;
        private LocalModeEventArgs _lastResult;
        private string _lastReceipt;
        private int _reconciliationCount;
        private decimal _reconciliationTotal;

        public int AutoGetCustomerInfo { get; set; }
        public int BaudRate { get; set; }
        /// <summary>
        /// Connection settings such as ComPort, BaudRate and HostIpAddress are only stored, and
        /// Open here connects to nothing. The real control uses these settings to reach the PIN pad
        /// and the host.
        /// </summary>
        public int ComPort { get; set; }
        public int CutterSupport { get; set; }
        public string DeviceString { get; set; }
        public int DisplayWidth { get; set; }
        public string HostIpAddress { get; set; }
        public int HostPort { get; set; }
        public int IndicateEotTransaction { get; set; }
        public int LogAutoDeleteDays { get; set; }
        public string LogFilePath { get; set; }
        public string LogFilePrefix { get; set; }
        public int MethodRejectCode { get; private set; }
        public string MethodRejectInfo { get; private set; }
        public string MsgRouterIpAddress { get; set; }
        public int MsgRouterOn { get; set; }
        public int MsgRouterPort { get; set; }
        public int PowerCycleCheck { get; set; }
        public int PrinterWidth { get; set; }
        public string SerialDriver { get; set; }
        public int SocketListener { get; set; }
        public string SocketListenerAddress { get; set; }
        public int SocketListenerPort { get; set; }
        public byte[] TerminalDeviceData_TLD { get; private set; }
        /// <summary>
        /// These are fixed values, the same for every instance, whereas the real control reports
        /// those of the connected terminal.
        /// </summary>
        public string TerminalID => "10000001";
        public int TerminalReady { get; set; }
        public string TerminalSwVersion => "1.0";
        public string TermType => "PIN pad stand-in";
        public int TidSupervision { get; set; }
        public int TraceLevel { get; set; }
        public int Use2KBuffer { get; set; }
        public int UseDisplayTextID { get; set; }
        public int UseExtendedLocalMode { get; set; }
        public int UseSplitDisplayText { get; set; }
        public string VendorInfoExtended { get; set; }
        public string Version => "1.0";

        public event DisplayTextEventHandler OnDisplayText;
        public event BaxiErrorEventHandler OnError;
        /// <summary>
        /// This event is never raised by this stub, so a handler attached to it is never called.
        /// </summary>
        public event JsonReceivedHandler OnJsonReceived;
        public event LastFinancialResultEventHandler OnLastFinancialResult;
        public event LocalModeEventHandler OnLocalMode;
        public event PrintTextEventHandler OnPrintText;
        public event StdRspReceivedHandler OnStdRsp;
        public event TerminalReadyEventHandler OnTerminalReady;
        public event TLDReceivedHandler OnTLDReceived;

        /// <summary>Returns 1 on success; a second Open without Close is refused with 7102.</summary>
        public int Open()
        {
            if (_open) return Reject(7102, "Already open");
            _open = true;
            Raise(() => OnLocalMode?.Invoke(this, new LocalModeEventArgs { Result = 1 }), TerminalReadyEvent);
            return 1;
        }

        public int Close()
        {
            _open = false;
            return 1;
        }

        public void Dispose() => Close();

        /// <summary>Finds the tag's record in a buffer of TLD records and gives its value.</summary>
        public bool GetTLDTag(byte[] wantedTldTag, byte[] tldBuffer, out byte[] wantedTldTagValue)
        {
            wantedTldTagValue = null;
            var position = 0;
            while (tldBuffer != null && position + 10 <= tldBuffer.Length && tldBuffer[position + 4] == 0x1F && tldBuffer[position + 9] == 0x1F)
            {
                if (!int.TryParse(Encoding.ASCII.GetString(tldBuffer, position + 5, 4), NumberStyles.None, CultureInfo.InvariantCulture, out var length)
                    || position + 10 + length > tldBuffer.Length)
                {
                    return false;
                }
                if (Encoding.ASCII.GetString(tldBuffer, position, 4) == Encoding.ASCII.GetString(wantedTldTag))
                {
                    wantedTldTagValue = new byte[length];
                    Array.Copy(tldBuffer, position + 10, wantedTldTagValue, 0, length);
                    return true;
                }
                position += 11 + length;
            }
            return false;
        }

        public int SendTLD(SendTldArgs args)
        {
            // The arguments are ignored and nothing reaches a terminal; only an OnStdRsp with "00"
            // follows. The real control sends the TLD data on to the PIN pad.
            Raise(StdRspEvent);
            return 1;
        }

        public int TransferAmount(TransferAmountArgs args)
        {
            // Only Amount1, Type1 and OptionalData are read. Amount2, Amount3, HostData, AuthCode
            // and the other arguments, which the real control sends on to the terminal, have no
            // effect here.
            var amount = args.Amount1 / 100m;
            var now = DateTime.Now;
            var result = new LocalModeEventArgs
            {
                Result = 0,
                RejectionReason = "",
                TCC = "IB1",
                VerificationMethod = 0,
                TotalAmount = args.Amount1,
                BankAgent = "NETS",
                AcquirerMerchantID = StoreNumber,
                AID = "A0000000031010",
                CardIssuerName = "VISA",
                TruncatedPan = "476173******0010",
                TVR = "0000008000",
                TSI = "E800",
                ResponseCode = "00",
                OptionalData = args.OptionalData ?? "",
                StanAuth = now.ToString("yyMMdd") + Interlocked.Increment(ref _stan).ToString("D6"),
                TerminalID = TerminalID,
                Timestamp = now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture),
            };
            if (args.Amount1 % 100 == 99)
            {
                Raise(() => OnError?.Invoke(this, new BaxiErrorEventArgs { ErrorCode = 7009, ErrorString = "Timeout while waiting for response from host" }),
                      () => OnLocalMode?.Invoke(this, new LocalModeEventArgs { Result = 99, VerificationMethod = -1 }), TerminalReadyEvent);
                return 1;
            }
            if (args.Amount1 % 100 == 13)
            {
                result.Result = 2;
                result.RejectionSource = 3;
                result.RejectionReason = "3:0";
                result.ResponseCode = "05";
            }
            var kind = args.Type1 == 66 ? "RETUR" : args.Type1 == 52 ? "RESERVATION" : "KÖP";
            var receipt = $"BUTIKSNR: {StoreNumber}\nTERM: {TerminalID}\n\n{result.CardIssuerName}\n{result.TruncatedPan}\nAID: {result.AID}\n" +
                          $"TVR: {result.TVR}\nTSI: {result.TSI}\n\n{now:yyyy-MM-dd HH:mm}\nREF: {result.StanAuth}\nRESP: {result.ResponseCode}\n\n" +
                          $"{kind}\nSEK {amount.ToString("0.00", CultureInfo.InvariantCulture),19}\n\n{(result.Result == 0 ? "GODKÄNT" : "AVBRUTET")}\n\f\n";
            lock (_lock)
            {
                _lastResult = result;
                _lastReceipt = receipt;
                if (result.Result == 0)
                {
                    _reconciliationCount++;
                    _reconciliationTotal += args.Type1 == 66 ? -amount : amount;
                }
            }
            Raise(StdRspEvent, () => OnDisplayText?.Invoke(this, new DisplayTextEventArgs(0, 0, "SÄTT I KORTET")),
                  () => OnTLDReceived?.Invoke(this, CardStatus('1')), () => OnPrintText?.Invoke(this, new PrintTextEventArgs(receipt)),
                  () => OnTLDReceived?.Invoke(this, CardStatus('0')), () => OnLocalMode?.Invoke(this, result), TerminalReadyEvent);
            return 1;
        }

        public int Administration(AdministrationArgs args)
        {
            LocalModeEventArgs last;
            string lastReceipt;
            lock (_lock)
            {
                last = _lastResult;
                lastReceipt = _lastReceipt;
            }
            var adminResult = 1;
            Action output = () => { };
            switch (args.AdmCode)
            {
                case 0x3130:
                    string receipt;
                    lock (_lock)
                    {
                        receipt = $"BUTIKSNR: {StoreNumber}\nTERM: {TerminalID}\n{DateTime.Now:yyyy-MM-dd HH:mm}\n\nDAGSAVSLUT\n" +
                                  $"ANTAL {_reconciliationCount,17}\nTOTAL= {_reconciliationTotal.ToString("0.00", CultureInfo.InvariantCulture),16}\n\f\n";
                        _reconciliationCount = 0;
                        _reconciliationTotal = 0;
                    }
                    output = () => OnPrintText?.Invoke(this, new PrintTextEventArgs(receipt));
                    break;
                case 0x3131:
                    break;
                case 0x313C:
                    if (last == null) adminResult = 2;
                    else output = () => OnPrintText?.Invoke(this, new PrintTextEventArgs("KOPIA\n" + lastReceipt));
                    break;
                case 0x313D:
                    if (last == null) adminResult = 2;
                    else output = () => OnLastFinancialResult?.Invoke(this, Copy(last));
                    break;
                default:
                    return Reject(6006, "Unsupported action");
            }
            Raise(StdRspEvent, output,
                  () => OnLocalMode?.Invoke(this, new LocalModeEventArgs { Result = adminResult, RejectionReason = adminResult == 1 ? "" : "No last transaction" }),
                  TerminalReadyEvent);
            return 1;
        }

        private int Reject(int code, string info)
        {
            MethodRejectCode = code;
            MethodRejectInfo = info;
            return 0;
        }

        /// <summary>
        /// Raises a call's events in order on the control's thread, after the events of earlier calls; the first comes
        /// a while after the call returns, as from the pad, when the caller has subscribed to them.
        /// </summary>
        private void Raise(params Action[] events)
        {
            lock (_lock)
            {
                _events = _events.ContinueWith(_ =>
                {
                    Thread.Sleep(300);
                    foreach (var raise in events)
                    {
                        if (_open) raise();
                        Thread.Sleep(10);
                    }
                }, TaskScheduler.Default);
            }
        }

        private void StdRspEvent() => OnStdRsp?.Invoke(this, new StdRspReceivedArgs { Response = "00" });

        private void TerminalReadyEvent() => OnTerminalReady?.Invoke(this, new TerminalReadyEventArgs());

        private static TLDReceivedArgs CardStatus(char inserted)
        {
            return new TLDReceivedArgs { TldType = "STATUS", TldData = Encoding.ASCII.GetBytes("1013\u001F0001\u001F" + inserted + "\u001E") };
        }

        private static LastFinancialResultEventArgs Copy(LocalModeEventArgs result)
        {
            var copy = new LastFinancialResultEventArgs();
            foreach (var property in typeof(TransactionResultEventArgs).GetProperties())
            {
                property.SetValue(copy, property.GetValue(result));
            }
            return copy;
        }
    }
}
