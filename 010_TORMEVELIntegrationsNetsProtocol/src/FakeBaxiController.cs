/*
 * Stands in for the card terminal controller by answering each interface call with a scripted
 * series of events instead of talking to hardware. Open starts a background thread that takes
 * events from a shared first-in, first-out queue and raises the matching .NET event on that
 * thread. Commands such as TransferAmount and Administration only add events to the queue and then
 * return. The Simulate* and DeclineNextPayment methods set switches that change what the next
 * commands queue or how the dispatcher delivers them, and some of these switches clear themselves
 * once used. Close stops the dispatcher, but events still in the queue survive and are delivered
 * after the next Open.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using BBS.BAXI;

namespace TORMEVEL.Integrations.Nets.Protocols
{
    /// <summary>
    ///     The FakeBaxiController is used to replace the actual Baxi device controller in simulation mode.
    /// </summary>
    public class FakeBaxiController : Baxi.IBaxiController, IDisposable
    {
        /// <summary>
        /// Backing value of MethodRejectCode. Only Open's already-open branch assigns it and
        /// nothing resets it, so it keeps that value through later successful calls.
        /// </summary>
        private int _methodRejectCode;

        /// <summary>
        /// Text delivered as ON_PRINT_TEXT by the GET_OFFLINE_TRANSACTIONS administration case. It
        /// is protected, so a subclass that overrides Administration can reuse it.
        /// </summary>
        protected const string OFFLINE_TRANSACTIONS_RECEIPT =
            "STANDARD\n" +
            "BUTIKSNR: 304840\n" +
            "TERM: 77172501,0x771725\n" +
            "2014,0x01,0x15 18:14\n" +
            "VALUTA: SEK\n" +
            "AVST. PERIOD: 272\n" +
            "\n" +
            "LAGRADE TRANSAKTIONER\n" +
            "LISTAN ÄR TOM\n" +
            "\n" +
            "\n" +
            "\n" +
            "\n" +
            "\f";

        /// <summary>
        /// Print text of the PERFORM_RECONCILIATION case. It is queued after that case's two
        /// display texts and before its TLD records.
        /// </summary>
        protected const string RECONCILIATION_RECEIPT =
            "STANDARD\n" +
            "BUTIKSNR: 304840\n" +
            "TERM: 77172501,0x771725\n" +
            "2014,0x01,0x15 18:14\n" +
            "VALUTA: SEK\n" +
            "AVST. PERIOD: 273\n" +
            "\n" +
            "DAGSAVSLUT\n" +
            "\n" +
            ",0x,0x,0x,0x,0x,0x,0x,0x,0x,0x,0x,0x,0x,0x,0x,0x,0x,0x,0x,0x,0x,0x,0x,0x\n" +
            "ANTAL                  0\n" +
            "TOTAL=              0,00\n" +
            "\n" +
            "INLÖSENAVTAL UTAN\n" +
            "OMSÄTTNING SKRIVS\n" +
            "INTE UT\n" +
            "\n" +
            "\f\n";

        /// <summary>
        /// Copy receipt printed by both GET_LAST_TRANSACTION_RECEIPT and
        /// GET_LAST_TRANSACTION_RESULT. Below its three banner lines it matches RECEIPT line for
        /// line.
        /// </summary>
        protected const string RECEIPT_COPY =
            "************************\n" +
            "         KOPIA\n" +
            "************************\n" +
            "STANDARD\n" +
            "BUTIKSNR: 304840\n" +
            "TERM: 77172501-771725\n" +
            "\n" +
            "VISA\n" +
            "************9412-0\n" +
            "AID: A0000000031010\n" +
            "TVR: 0000241000\n" +
            "TSI: E800\n" +
            "\n" +
            "2014-01-15 15:47\n" +
            "REF: 578963 386458 IA1\n" +
            "RESP: 00\n" +
            "\n" +
            "KÖP\n" +
            "SEK                 1,00\n" +
            "BELASTAT BANKKONTO\n" +
            "Personlig kod\n" +
            "\n" +
            "GODKÄNT\n" +
            "\n" +
            "\f\n";

        /// <summary>
        /// Receipt printed during a TransferAmount purchase. Unlike the other receipts it is
        /// private, and it is queued for both the approved and the declined outcome.
        /// </summary>
        private const string RECEIPT =
            "STANDARD\n" +
            "BUTIKSNR: 304840\n" +
            "TERM: 77172501-771725\n" +
            "\n" +
            "VISA\n" +
            "************9412-0\n" +
            "AID: A0000000031010\n" +
            "TVR: 0000241000\n" +
            "TSI: E800\n" +
            "\n" +
            "2014-01-15 15:47\n" +
            "REF: 578963 386458 IA1\n" +
            "RESP: 00\n" +
            "\n" +
            "KÖP\n" +
            "SEK                 1,00\n" +
            "BELASTAT BANKKONTO\n" +
            "Personlig kod\n" +
            "\n" +
            "GODKÄNT\n" +
            "\n" +
            "\f\n";


        /// <summary>
        /// Loop condition of EventDispatcher. Open clears it before starting the thread, and Close
        /// sets it before interrupting, so the interrupted thread sees it and leaves the loop.
        /// </summary>
        private bool _timeToQuit;
        /// <summary>
        /// Dispatcher thread. Open treats a non-null value as meaning the controller is already
        /// open, and Close sets it back to null.
        /// </summary>
        private Thread _eventDispatcher;
        /// <summary>
        /// One-shot switch. When set, Open, Administration and TransferAmount queue the timeout
        /// sequence from GenerateCommTimeout, which clears the switch again.
        /// </summary>
        protected bool _simulateComTimeout;
        /// <summary>
        /// Extra delay in milliseconds, applied once before the next dispatched event; the
        /// dispatcher then resets it to zero. The fixed 10 ms per event comes on top of it.
        /// </summary>
        protected int _eventDispatcherDelayMs;
        /// <summary>
        /// Persistent switch: while it is set, every Open throws before the dispatcher starts.
        /// </summary>
        private bool _triggerComException;
        /// <summary>
        /// Persistent switch that makes the dispatcher drop every ON_PRINT_TEXT event, not only
        /// purchase receipts.
        /// </summary>
        private bool _transactionReceiptDisabled;
        /// <summary>
        /// One-shot switch for TransferAmount, cleared by GenerateTermBusy once the busy answer is
        /// queued.
        /// </summary>
        private bool _simulateTerminalBusy;
        /// <summary>
        /// One-shot switch that turns the next normal TransferAmount result into a decline.
        /// TransferAmount clears it when it uses it.
        /// </summary>
        private bool _declinePayment;

        // administration commands
        protected const int PERFORM_RECONCILIATION = 12592;
        protected const int CLEAR_PRINT_BUFFER = 12593;
        protected const int SEND_OFFLINE_TRANSACTIONS = 12600;
        protected const int GET_OFFLINE_TRANSACTIONS = 12602;
        protected const int GET_LAST_TRANSACTION_RECEIPT = 12604;
        protected const int GET_LAST_TRANSACTION_RESULT = 12605;

        /// <summary>
        /// Persistent switch. The dispatcher still takes each event off the queue and waits out its
        /// delay, then discards it instead of raising it, so events queued meanwhile are lost
        /// rather than held back.
        /// </summary>
        private bool _simulateTerminalUnresponsive;
        /// <summary>
        /// Text returned by MethodRejectInfo. It starts empty and is set only together with the
        /// reject code in Open.
        /// </summary>
        private String _methodRejectInfo = "";

        /// <summary>
        /// FIFO queue shared by the calling thread, which adds events, and the dispatcher thread,
        /// which takes them. Nothing clears it, so events added while closed wait for the next Open
        /// and are raised before that Open's own events.
        /// </summary>
        protected readonly BlockingCollection<BaxiEvent> _eventQueue = new BlockingCollection<BaxiEvent>(
            new ConcurrentQueue<BaxiEvent>());

        #region IBaxiController 5.3.0 Interface implementation

        /// <summary>
        /// The configuration properties below only store values. No member here reads them, and
        /// Open overwrites ComPort with 6.
        /// </summary>
        public int AutoGetCustomerInfo { get; set; }
        public int BaudRate { get; set; }
        public int ComPort { get; set; }
        public int CutterSupport { get; set; }
        public string DeviceString { get; set; }
        public int DisplayTextInLocalMode { get; set; }
        public int DisplayWidth { get; set; }
        public string HostIpAddress { get; set; }
        public int HostPort { get; set; }
        public int IndicateEotTransaction { get; set; }
        public int LogAutoDeleteDays { get; set; }
        public string LogFilePath { get; set; }
        public string LogFilePrefix { get; set; }

        public int MethodRejectCode
        {
            get { return _methodRejectCode; }
        }

        public string MethodRejectInfo
        {
            get { return _methodRejectInfo; }
        }

        public string MsgRouterIpAddress { get; set; }
        public int MsgRouterOn { get; set; }
        public int MsgRouterPort { get; set; }
        public int PowerCycleCheck { get; set; }
        public int PrinterWidth { get; set; }
        public string SerialDriver { get; set; }
        public int SocketListener { get; set; }
        public string SocketListenerAddress { get; set; }
        public int SocketListenerPort { get; set; }
        public byte[] TerminalDeviceData_TLD { get; set; }

        public string TerminalID
        {
            get { throw new NotImplementedException(); }
        }

        public int TerminalReady { get; set; }
        public string TerminalSwVersion { get; set; }
        public string TermType { get; set; }
        public int TidSupervision { get; set; }
        public int TraceLevel { get; set; }
        public int Use2KBuffer { get; set; }
        public int UseDisplayTextID { get; set; }
        public int UseExtendedLocalMode { get; set; }
        public int UseSplitDisplayText { get; set; }
        public string VendorInfoExtended { get; set; }
        public string Version => "1.3.9.0";

        /// <summary>
        /// These events are raised only from the protected handler methods, which the dispatcher
        /// thread calls, so subscribers run on that background thread and not on the thread that
        /// issued the command.
        /// </summary>
        public event DisplayTextEventHandler OnDisplayText;
        public event BaxiErrorEventHandler OnError;
        public event JsonReceivedHandler OnJsonReceived;
        public event LastFinancialResultEventHandler OnLastFinancialResult;
        public event LocalModeEventHandler OnLocalMode;
        public event PrintTextEventHandler OnPrintText;
        public event StdRspReceivedHandler OnStdRsp;
        public event TerminalReadyEventHandler OnTerminalReady;
        public event TLDReceivedHandler OnTLDReceived;

        /// <summary>
        /// Starts the dispatcher thread and queues the ready sequence. Returns 1 when it started
        /// the thread. When a dispatcher already exists it returns 0, sets reject code 7102 with
        /// the info text, and queues nothing.
        /// </summary>
        public int Open()
        {
            var retval = 0;
            ComPort = 6;

            // Checked before the thread is created, so a failed Open leaves _eventDispatcher null
            // and a later Open can still succeed once the switch is turned off.
            if (_triggerComException)
            {
                throw new System.Runtime.InteropServices.COMException();
            }

            // Only the first Open after construction or after Close gets past this check and
            // starts a thread.
            if (_eventDispatcher == null)
            {
                // Must be reset before Start: after a Close the flag is still true, and the new
                // thread would leave its loop at once.
                _timeToQuit = false;
                _eventDispatcher = new Thread(EventDispatcher);
                _eventDispatcher.Start();
                retval = 1;
            }
            else
            {
                _methodRejectCode = 7102;
                _methodRejectInfo = "Already Open";
                return 0;
            }

            // Open still returns 1 in the timeout path. The failure shows only through the queued
            // error and local-mode events, and the switch is used up, so the next command behaves
            // normally.
            if (_simulateComTimeout)
            {
                GenerateCommTimeout();
            }
            else
            {
                // SpinWait busy-loops for a short, CPU-dependent number of iterations rather than
                // sleeping for a fixed time.
                Thread.SpinWait(700); //yield execution to simulate delay
                // A normal open ends with a local-mode event whose Result is 1, followed by
                // terminal-ready.
                var evArgs = new LocalModeEventArgs
                {
                    Result = 1
                };
                _eventQueue.Add(
                    new BaxiEvent(BaxiEventTypes.ON_LOCAL_MODE, evArgs));
                _eventQueue.Add(
                    new BaxiEvent(BaxiEventTypes.ON_TERMINAL_READY,
                        new TerminalReadyEventArgs()));
            }

            return retval;
        }

        /// <summary>
        /// Returns 1 in every case, including when the controller was never opened.
        /// </summary>
        public int Close()
        {
            Thread.SpinWait(100); //yield execution to simulate delay
            // Set before the interrupt, so the dispatcher, once woken out of Take or Sleep, sees
            // it at the loop check and exits.
            _timeToQuit = true;

            if (_eventDispatcher != null)
            {
                // Interrupt makes a blocking Take or Sleep throw ThreadInterruptedException, which
                // the dispatcher catches. If the thread is running a handler at that moment, the
                // exception comes at its next wait instead.
                _eventDispatcher.Interrupt();
                // Waits at most one second, and the field is cleared either way, so a following
                // Open creates a new thread.
                _eventDispatcher.Join(1000);
                _eventDispatcher = null;
            }
            return 1;
        }

        /// <summary>
        /// Looks up a tag by creating a real controller, delegating to its GetTLDTag, then closing
        /// and disposing it. Tag parsing therefore comes from the library even in simulation, and
        /// the return value and out value are that call's results.
        /// </summary>
        public bool GetTLDTag(byte[] wantedTldTag, byte[] tldBuffer, out byte[] wantedTldTagValue)
        {
            //Create an instance of the real class and ask it to do the job.
            var realCtrl = new BaxiCtrl();
            var ret = realCtrl.GetTLDTag(wantedTldTag, tldBuffer, out wantedTldTagValue);
            realCtrl.Close();
            realCtrl.Dispose();
            return ret;
        }

        /// <summary>
        /// Ignores its arguments. It queues an acknowledgement with response "00" and one INFO TLD
        /// record, then returns 1. Unlike the other commands it queues no local-mode or
        /// terminal-ready event.
        /// </summary>
        public int SendTLD(SendTldArgs args)
        {
            var evArgs = new StdRspReceivedArgs
            {
                Response = "00"
            };
            _eventQueue.Add(
                new BaxiEvent(BaxiEventTypes.ON_STD_RSP, evArgs));

            _eventQueue.Add(new BaxiEvent(BaxiEventTypes.ON_TLD_RECEIVED,
                new TLDReceivedArgs
                {
                    TldType = "INFO",
                    TldData = new byte[] {0x31, 0x30, 0x31, 0x32, 0x1F, 0x30, 0x30, 0x30, 0x31, 0x1F, 0x30, 0x1E}
                }));

            return 1;
        }

        /// <summary>
        /// Virtual, so a subclass can script other administration answers. Each recognised code
        /// queues an acknowledgement, then code-specific display, print or TLD events, and ends
        /// with local-mode Result 1 plus terminal-ready. It returns 1 on every path that does not
        /// throw.
        /// </summary>
        public virtual int Administration(AdministrationArgs args)
        {
            // The timeout path returns before AdmCode is looked at, so even an unknown code gets
            // the timeout events instead of an exception. The 200 ms here replaces any delay given
            // to SimulateComTimeout.
            if (_simulateComTimeout)
            {
                _eventDispatcherDelayMs = 200;
                GenerateCommTimeout();
                return 1;
            }
            // Example: the first event of this command is raised about 110 ms after the dispatcher
            // takes it (100 ms one-shot plus the fixed 10 ms). Each later event follows about 10
            // ms after the previous one.
            _eventDispatcherDelayMs = 100;

            // Codes other than the six constants throw ArgumentOutOfRangeException with nothing
            // queued. The 100 ms delay set above stays pending for whatever event comes next.
            switch (args.AdmCode)
            {
                //Call last financial reconcilation
                case PERFORM_RECONCILIATION:
                    var stdRspArgs = new StdRspReceivedArgs
                    {
                        Response = "00"
                    };
                    _eventQueue.Add(
                        new BaxiEvent(BaxiEventTypes.ON_STD_RSP, stdRspArgs));
                    // The dispatcher raises events strictly in queue order, so subscribers see
                    // both display texts before the reconciliation receipt.
                    EventArgs dispArgs = new DisplayTextEventArgs(0, 0, "DAGSAVSLUT 1VÄNTAR 1");
                    _eventQueue.Add(
                        new BaxiEvent(BaxiEventTypes.ON_DISPLAY_TEXT,
                            dispArgs));
                    dispArgs = new DisplayTextEventArgs(0, 0, "UTSKRIFT PÅGÅR");
                    _eventQueue.Add(
                        new BaxiEvent(BaxiEventTypes.ON_DISPLAY_TEXT,
                            dispArgs));
                    EventArgs printArgs = new PrintTextEventArgs(RECONCILIATION_RECEIPT);
                    _eventQueue.Add(
                        new BaxiEvent(BaxiEventTypes.ON_PRINT_TEXT,
                            printArgs));
                    // Four INFO TLD records follow the receipt. Their bytes are passed to
                    // subscribers unchanged, and the last three differ only in the two bytes after
                    // their second separator.
                    _eventQueue.Add(
                        new BaxiEvent(BaxiEventTypes.ON_TLD_RECEIVED,
                            new TLDReceivedArgs
                            {
                                TldType = "INFO",
                                TldData = new byte[]
                                {
                                    0x34, 0x30, 0x30, 0x30, 0x1F, 0x30,
                                    0x30, 0x32, 0x33, 0x1F, 0x37, 0x37,
                                    0x31, 0x37, 0x32, 0x35, 0x32, 0x37,
                                    0x33, 0x32, 0x30, 0x31, 0x34, 0x30,
                                    0x31, 0x31, 0x35, 0x31, 0x38, 0x31,
                                    0x34, 0x31, 0x36, 0x1E
                                    /*#4000#0023#77172527320140115181416*/
                                }
                            }));
                    _eventQueue.Add(
                        new BaxiEvent(BaxiEventTypes.ON_TLD_RECEIVED,
                            new TLDReceivedArgs
                            {
                                TldType = "INFO",
                                TldData = new byte[]
                                {
                                    0x34, 0x30, 0x30, 0x31, 0x1F, 0x30, 0x30, 0x34,
                                    0x31, 0x1F, 0x30, 0x35, 0x30, 0x30, 0x30, 0x30,
                                    0x2B, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30,
                                    0x30, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30,
                                    0x30, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30,
                                    0x30, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30,
                                    0x30, 0x30, 0x1C, 0x1E
                                }
                            }));
                    _eventQueue.Add(
                        new BaxiEvent(BaxiEventTypes.ON_TLD_RECEIVED,
                            new TLDReceivedArgs
                            {
                                TldType = "INFO",
                                TldData = new byte[]
                                {
                                    0x34, 0x30, 0x30, 0x31, 0x1F, 0x30,
                                    0x30, 0x34, 0x31, 0x1F, 0x30, 0x36,
                                    0x30, 0x30, 0x30, 0x30, 0x2B, 0x30,
                                    0x30, 0x30, 0x30, 0x30, 0x30, 0x30,
                                    0x30, 0x30, 0x30, 0x30, 0x30, 0x30,
                                    0x30, 0x30, 0x30, 0x30, 0x30, 0x30,
                                    0x30, 0x30, 0x30, 0x30, 0x30, 0x30,
                                    0x30, 0x30, 0x30, 0x30, 0x30, 0x30,
                                    0x30, 0x30, 0x1C, 0x1E
                                }
                            }));
                    _eventQueue.Add(
                        new BaxiEvent(BaxiEventTypes.ON_TLD_RECEIVED,
                            new TLDReceivedArgs
                            {
                                TldType = "INFO",
                                TldData = new byte[]
                                {
                                    0x34, 0x30, 0x30, 0x31, 0x1F, 0x30,
                                    0x30, 0x34, 0x31, 0x1F, 0x34, 0x31,
                                    0x30, 0x30, 0x30, 0x30, 0x2B, 0x30,
                                    0x30, 0x30, 0x30, 0x30, 0x30, 0x30,
                                    0x30, 0x30, 0x30, 0x30, 0x30, 0x30,
                                    0x30, 0x30, 0x30, 0x30, 0x30, 0x30,
                                    0x30, 0x30, 0x30, 0x30, 0x30, 0x30,
                                    0x30, 0x30, 0x30, 0x30, 0x30, 0x30,
                                    0x30, 0x30, 0x1C, 0x1E
                                }
                            }));
                    var localModeArgs = new LocalModeEventArgs
                    {
                        Result = 1
                    };
                    _eventQueue.Add(
                        new BaxiEvent(BaxiEventTypes.ON_LOCAL_MODE, localModeArgs));
                    _eventQueue.Add(
                        new BaxiEvent(BaxiEventTypes.ON_TERMINAL_READY,
                            new TerminalReadyEventArgs()));
                    break;

                //Clear Print Buffer
                case CLEAR_PRINT_BUFFER:
                    // Clearing the print buffer queues no display or print event, only the
                    // acknowledgement and the closing local-mode and terminal-ready pair.
                    stdRspArgs = new StdRspReceivedArgs
                    {
                        Response = "00"
                    };
                    _eventQueue.Add(
                        new BaxiEvent(BaxiEventTypes.ON_STD_RSP, stdRspArgs));
                    localModeArgs = new LocalModeEventArgs
                    {
                        Result = 1
                    };
                    _eventQueue.Add(
                        new BaxiEvent(BaxiEventTypes.ON_LOCAL_MODE, localModeArgs));
                    _eventQueue.Add(
                        new BaxiEvent(BaxiEventTypes.ON_TERMINAL_READY,
                            new TerminalReadyEventArgs()));
                    break;

                //Call SendOfflineTransactions
                case SEND_OFFLINE_TRANSACTIONS:
                    stdRspArgs = new StdRspReceivedArgs
                    {
                        Response = "00"
                    };
                    _eventQueue.Add(
                        new BaxiEvent(BaxiEventTypes.ON_STD_RSP, stdRspArgs));
                    // Sending offline transactions adds one display text between the
                    // acknowledgement and the closing pair, and prints nothing.
                    dispArgs = new DisplayTextEventArgs(0, 0, "INGA S&F");
                    _eventQueue.Add(
                        new BaxiEvent(BaxiEventTypes.ON_DISPLAY_TEXT,
                            dispArgs));
                    localModeArgs = new LocalModeEventArgs
                    {
                        Result = 1
                    };
                    _eventQueue.Add(
                        new BaxiEvent(BaxiEventTypes.ON_LOCAL_MODE, localModeArgs));
                    _eventQueue.Add(
                        new BaxiEvent(BaxiEventTypes.ON_TERMINAL_READY,
                            new TerminalReadyEventArgs()));
                    break;

                // Call OfflineTransactions (print list of offline transactions)
                case GET_OFFLINE_TRANSACTIONS:
                    stdRspArgs = new StdRspReceivedArgs
                    {
                        Response = "00"
                    };
                    _eventQueue.Add(
                        new BaxiEvent(BaxiEventTypes.ON_STD_RSP, stdRspArgs));
                    dispArgs = new DisplayTextEventArgs(0, 0, "UTSKRIFT PÅGÅR");
                    _eventQueue.Add(
                        new BaxiEvent(BaxiEventTypes.ON_DISPLAY_TEXT,
                            dispArgs));
                    // Like every print event, this receipt is dropped at delivery while
                    // SimulateNoTransactionReceipt(true) is in effect.
                    printArgs = new PrintTextEventArgs(OFFLINE_TRANSACTIONS_RECEIPT);
                    _eventQueue.Add(
                        new BaxiEvent(BaxiEventTypes.ON_PRINT_TEXT,
                            printArgs));
                    localModeArgs = new LocalModeEventArgs
                    {
                        Result = 1
                    };
                    _eventQueue.Add(
                        new BaxiEvent(BaxiEventTypes.ON_LOCAL_MODE, localModeArgs));
                    _eventQueue.Add(
                        new BaxiEvent(BaxiEventTypes.ON_TERMINAL_READY,
                            new TerminalReadyEventArgs()));
                    break;

                // Call GetLastTransactionReceipt (print last trans. receipt)
                case GET_LAST_TRANSACTION_RECEIPT:
                    // Same shape as GET_OFFLINE_TRANSACTIONS, but it prints RECEIPT_COPY and shows
                    // no display text.
                    stdRspArgs = new StdRspReceivedArgs
                    {
                        Response = "00"
                    };
                    _eventQueue.Add(
                        new BaxiEvent(BaxiEventTypes.ON_STD_RSP, stdRspArgs));
                    printArgs = new PrintTextEventArgs(RECEIPT_COPY);
                    _eventQueue.Add(
                        new BaxiEvent(BaxiEventTypes.ON_PRINT_TEXT,
                            printArgs));
                    localModeArgs = new LocalModeEventArgs
                    {
                        Result = 1
                    };
                    _eventQueue.Add(
                        new BaxiEvent(BaxiEventTypes.ON_LOCAL_MODE, localModeArgs));
                    _eventQueue.Add(
                        new BaxiEvent(BaxiEventTypes.ON_TERMINAL_READY,
                            new TerminalReadyEventArgs()));
                    break;

                // Call GetLastTransactionResult
                case GET_LAST_TRANSACTION_RESULT:
                    //The transaction was carried out as online or offline.
                    //The RejectionSource and RejectionReason provide final event of the transaction.
                    //A receipt may have been received from the terminal in the case that the transaction was charged.
                    //Possible values for fields RejectionSource and RejectionReason are:
                    //All cases except RejectionSource = 1 and RejectionReason=10, the transaction was rejected by bank or card.
                    //RejectionSource = 1 and RejectionReason=50, in this case, you could check LastFinancialResult.Result=Result.TIMEOUT.
                    //This means that there has been a communication timeout for some reason and the transaction is not yet finalised by the controller.
                    //You should then call the GetTLDInfo method with the parameter value of your TRANSACTIONIDENTFIER which you also passed for the transaction
                    //in order to get the real transaction status. It might have gotten accepted anyway but the confirmation from terminal got lost.
                    //RejectionSource = 1 and RejectionReason=80, that is a special case when you have selected offline authorization but it is decided by
                    //the card to go online for authorization. In those cases you get a value Result.DECLINED and then you may want to check the RejectionReason-
                    //as well and decide what to do.

                    stdRspArgs = new StdRspReceivedArgs
                    {
                        Response = "00"
                    };
                    // The acknowledgement and the copy receipt come first; the financial result
                    // event follows them.
                    _eventQueue.Add(
                        new BaxiEvent(BaxiEventTypes.ON_STD_RSP, stdRspArgs));
                    printArgs = new PrintTextEventArgs(RECEIPT_COPY);
                    _eventQueue.Add(
                        new BaxiEvent(BaxiEventTypes.ON_PRINT_TEXT,
                            printArgs));

                    // This is the only place ON_LAST_FINANCIAL_RESULT is queued. It always carries
                    // the same approved data (Result 0, RejectionSource 0, empty RejectionReason),
                    // whatever an earlier TransferAmount or decline switch did.
                    var financialResultArgs = new LastFinancialResultEventArgs
                    {
                        AccountType = "Inactive",
                        BankAgent = "STANDARD",
                        AccumulatorUpdate = 0x20,
                        AcquirerMerchantID = "771725",
                        AED = "140801",
                        AID = "A0000000031010",
                        ATC = "0011",
                        CardIssuerName = "VISA",
                        EncryptedPAN = string.Empty,
                        IAC = "0000000000",
                        IssuerId = 3,
                        OptionalData = "",
                        OrganisationNumber = "",
                        RejectionReason = "",
                        RejectionSource = 0,
                        ResponseCode = "00",
                        Result = 0,
                        SequenceNumber = "",
                        SessionNumber = "211",
                        StanAuth = "517722000097",
                        SurchargeAmount = 0,
                        TCC = "IB1",
                        TerminalID = "77172501",
                        Timestamp = "20140812123317",
                        TipAmount = 0,
                        TotalAmount = 0,
                        TruncatedPan = "410651******1063",
                        TSI = "F800",
                        TVR = "0000001000",
                        VerificationMethod = 0
                    };
                    _eventQueue.Add(
                        new BaxiEvent(BaxiEventTypes.ON_LAST_FINANCIAL_RESULT,
                            financialResultArgs));
                    localModeArgs = new LocalModeEventArgs
                    {
                        Result = 1
                    };
                    _eventQueue.Add(
                        new BaxiEvent(BaxiEventTypes.ON_LOCAL_MODE, localModeArgs));
                    _eventQueue.Add(
                        new BaxiEvent(BaxiEventTypes.ON_TERMINAL_READY,
                            new TerminalReadyEventArgs()));
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }

            return 1;
        }

        /// <summary>
        /// A timeout takes priority over terminal busy. With both switches set, the first call uses
        /// up only the timeout and the next call reports busy. Returns 1 on all three paths, so the
        /// outcome is visible only through events.
        /// </summary>
        public int TransferAmount(TransferAmountArgs args)
        {
            if (_simulateComTimeout)
            {
                // A 200 ms one-shot delay that replaces the delay passed to SimulateComTimeout.
                _eventDispatcherDelayMs = 200;
                GenerateCommTimeout();
            }
            else if (_simulateTerminalBusy)
            {
                GenerateTermBusy();
            }
            else
            {
                //send ON_STDRESPONSE_RECEIVED event to acknowledge receipt of command
                var evArgs = new StdRspReceivedArgs
                {
                    Response = "00"
                };
                _eventQueue.Add(
                    new BaxiEvent(BaxiEventTypes.ON_STD_RSP, evArgs));

                //send event article in response to transfer amount
                EventArgs dispArgs = new DisplayTextEventArgs(0, 0, "SÄTT I KORTET");
                _eventQueue.Add(
                    new BaxiEvent(BaxiEventTypes.ON_DISPLAY_TEXT, dispArgs));

                // This INFO record carries the same bytes that SimulateCardInserted sends as a
                // STATUS record.
                _eventQueue.Add(
                    new BaxiEvent(BaxiEventTypes.ON_TLD_RECEIVED,
                        new TLDReceivedArgs
                        {
                            TldType = "INFO",
                            TldData =
                                new byte[] {0x31, 0x30, 0x31, 0x33, 0x1F, 0x30, 0x30, 0x30, 0x31, 0x1F, 0x31, 0x1E}
                        }));

                //send event article in response to transfer amount
                dispArgs = new DisplayTextEventArgs(0, 0, "VISA");
                // The display texts form a fixed purchase script. They and the receipt are queued
                // the same way whether or not the payment is declined below.
                _eventQueue.Add(
                    new BaxiEvent(BaxiEventTypes.ON_DISPLAY_TEXT, dispArgs));

                //send event KOD + OK
                dispArgs = new DisplayTextEventArgs(0, 0, "KOD + OK");
                _eventQueue.Add(
                    new BaxiEvent(BaxiEventTypes.ON_DISPLAY_TEXT, dispArgs));

                //send event KÖP PÅGÅR - VÄNTA
                dispArgs = new DisplayTextEventArgs(0, 0, "KÖP PÅGÅRVÄNLIGEN VÄNTA");
                _eventQueue.Add(
                    new BaxiEvent(BaxiEventTypes.ON_DISPLAY_TEXT, dispArgs));

                //send event KÖP GODKÄNT
                dispArgs = new DisplayTextEventArgs(0, 0, "GODKÄNT");
                _eventQueue.Add(
                    new BaxiEvent(BaxiEventTypes.ON_DISPLAY_TEXT, dispArgs));

                //send event RECEIPT TEXT
                EventArgs printArgs = new PrintTextEventArgs(RECEIPT);
                _eventQueue.Add(
                    new BaxiEvent(BaxiEventTypes.ON_PRINT_TEXT,
                        printArgs));

                // The purchase result goes out as a local-mode event, not as
                // ON_LAST_FINANCIAL_RESULT, so subscribers read Result and the rejection fields
                // from LocalModeEventArgs.
                LocalModeEventArgs financialResultArgs = null;

                // Declined case: Result 2, RejectionSource 3 and RejectionReason "3:0"; every
                // other field matches the approved case below. The switch is cleared first, so
                // each DeclineNextPayment call declines exactly one payment.
                if (_declinePayment)
                {
                    _declinePayment = false;
                    financialResultArgs = new LocalModeEventArgs
                    {
                        AccountType = "Inactive",
                        BankAgent = "STANDARD",
                        AccumulatorUpdate = 0x20,
                        AcquirerMerchantID = "771725",
                        AED = "140801",
                        AID = "A0000000031010",
                        ATC = "0011",
                        CardIssuerName = "VISA",
                        EncryptedPAN = string.Empty,
                        IAC = "0000000000",
                        IssuerId = 3,
                        OptionalData = "",
                        OrganisationNumber = "",
                        RejectionReason = "3:0",
                        RejectionSource = 3,
                        ResponseCode = "00",
                        Result = 2,
                        SequenceNumber = "",
                        SessionNumber = "211",
                        StanAuth = "517722000097",
                        SurchargeAmount = 0,
                        TCC = "IB1",
                        TerminalID = "77172501",
                        Timestamp = "20140812123317",
                        TipAmount = 0,
                        TotalAmount = 0,
                        TruncatedPan = "410651******1063",
                        TSI = "F800",
                        TVR = "0000001000",
                        VerificationMethod = 0
                    };
                }
                else
                {
                    // Approved case: Result 0, RejectionSource 0 and an empty RejectionReason.
                    financialResultArgs = new LocalModeEventArgs
                    {
                        AccountType = "Inactive",
                        BankAgent = "STANDARD",
                        AccumulatorUpdate = 0x20,
                        AcquirerMerchantID = "771725",
                        AED = "140801",
                        AID = "A0000000031010",
                        ATC = "0011",
                        CardIssuerName = "VISA",
                        EncryptedPAN = string.Empty,
                        IAC = "0000000000",
                        IssuerId = 3,
                        OptionalData = "",
                        OrganisationNumber = "",
                        RejectionReason = "",
                        RejectionSource = 0,
                        ResponseCode = "00",
                        Result = 0,
                        SequenceNumber = "",
                        SessionNumber = "211",
                        StanAuth = "517722000097",
                        SurchargeAmount = 0,
                        TCC = "IB1",
                        TerminalID = "77172501",
                        Timestamp = "20140812123317",
                        TipAmount = 0,
                        TotalAmount = 0,
                        TruncatedPan = "410651******1063",
                        TSI = "F800",
                        TVR = "0000001000",
                        VerificationMethod = 0
                    };
                }
                // The closing pair: the result first, then terminal-ready, in the same order as
                // the other command sequences.
                _eventQueue.Add(
                    new BaxiEvent(BaxiEventTypes.ON_LOCAL_MODE, financialResultArgs));
                _eventQueue.Add(
                    new BaxiEvent(BaxiEventTypes.ON_TERMINAL_READY, new TerminalReadyEventArgs()));
            }

            return 1;
        }

        /// <summary>
        /// Does nothing; only Close stops the dispatcher thread.
        /// </summary>
        public void Dispose()
        {
        }

        #endregion

        /// <summary>
        /// Queues the scripted no-response sequence: a display text with codes 3 and 7009, the same
        /// text as a print event, an ON_ERROR event with error code 7009, a local-mode result of 99
        /// with VerificationMethod -1, and terminal-ready. Clearing _simulateComTimeout at the end
        /// limits the simulated timeout to one command. It is protected so subclasses can reuse it.
        /// </summary>
        protected void GenerateCommTimeout()
        {
            EventArgs dispArgs = new DisplayTextEventArgs(3, 7009, "ERROR: 7009 ERR_NO_RESPONSE_FROM_TERMINAL");
            _eventQueue.Add(
                new BaxiEvent(BaxiEventTypes.ON_DISPLAY_TEXT, dispArgs));

            EventArgs printArgs = new PrintTextEventArgs("ERROR: 7009 ERR_NO_RESPONSE_FROM_TERMINAL");
            _eventQueue.Add(
                new BaxiEvent(BaxiEventTypes.ON_PRINT_TEXT, printArgs));

            EventArgs errorEventArgs = new BaxiErrorEventArgs
            {
                ErrorCode = 7009,
                ErrorString = "ERR_NO_RESPONSE_FROM_TERMINAL"
            };
            _eventQueue.Add(
                new BaxiEvent(BaxiEventTypes.ON_ERROR, errorEventArgs));

            EventArgs financialResultArgs = new LocalModeEventArgs
            {
                Result = 99,
                VerificationMethod = -1
            };
            _eventQueue.Add(
                new BaxiEvent(BaxiEventTypes.ON_LOCAL_MODE, financialResultArgs));
            _eventQueue.Add(
                new BaxiEvent(BaxiEventTypes.ON_TERMINAL_READY, new TerminalReadyEventArgs()));

            _simulateComTimeout = false;
        }

        /// <summary>
        /// Busy answer for TransferAmount: an acknowledgement, a busy display text, then local-mode
        /// with Result 2, RejectionSource 3, RejectionReason "1:0" and AccumulatorUpdate 0x30, then
        /// terminal-ready. Clearing the switch makes only one call report busy.
        /// </summary>
        private void GenerateTermBusy()
        {
            var stdRspArgs = new StdRspReceivedArgs
            {
                Response = "00"
            };
            _eventQueue.Add(
                new BaxiEvent(BaxiEventTypes.ON_STD_RSP, stdRspArgs));
            EventArgs dispArgs = new DisplayTextEventArgs(0, 0, "TERMINALEN ÄR UPPTAGEN");
            _eventQueue.Add(
                new BaxiEvent(BaxiEventTypes.ON_DISPLAY_TEXT, dispArgs));

            EventArgs financialResultArgs = new LocalModeEventArgs
            {
                AccumulatorUpdate = 0x30,
                Result = 2,
                RejectionSource = 3,
                RejectionReason = "1:0",
                VerificationMethod = -1
            };
            _eventQueue.Add(
                new BaxiEvent(BaxiEventTypes.ON_LOCAL_MODE, financialResultArgs));
            _eventQueue.Add(
                new BaxiEvent(BaxiEventTypes.ON_TERMINAL_READY, new TerminalReadyEventArgs()));

            _simulateTerminalBusy = false;
        }


        /// <summary>
        /// Raise helpers: each one checks for subscribers and calls them on the dispatcher thread.
        /// They are virtual, so a subclass can intercept or record events before raising them or
        /// instead of raising them.
        /// </summary>
        protected virtual void TLDReceivedHandler(TLDReceivedArgs e)
        {
            if (OnTLDReceived != null)
                OnTLDReceived(this, e);
        }

        protected virtual void TerminalReadyEventHandler(TerminalReadyEventArgs e)
        {
            if (OnTerminalReady != null)
                OnTerminalReady(this, e);
        }

        protected virtual void LastFinancialResultEventHandler(LastFinancialResultEventArgs e)
        {
            if (OnLastFinancialResult != null)
                OnLastFinancialResult(this, e);
        }

        protected virtual void StdRspReceivedHandler(StdRspReceivedArgs e)
        {
            if (OnStdRsp != null)
                OnStdRsp(this, e);
        }

        protected virtual void JsonReceivedHandler(JsonReceivedArgs e)
        {
            if (OnJsonReceived != null)
                OnJsonReceived(this, e);
        }

        protected virtual void DisplayTextEventHandler(DisplayTextEventArgs e)
        {
            if (OnDisplayText != null)
                OnDisplayText(this, e);
        }

        protected virtual void LocalModeEventHandler(LocalModeEventArgs e)
        {
            if (OnLocalMode != null)
                OnLocalMode(this, e);
        }

        protected virtual void PrintTextEventHandler(PrintTextEventArgs e)
        {
            if (OnPrintText != null)
                OnPrintText(this, e);
        }

        protected virtual void BaxiErrorEventHandler(BaxiErrorEventArgs e)
        {
            if (OnError != null)
                OnError(this, e);
        }

        /// <summary>
        /// Runs on the thread started by Open. Take blocks until an event is queued, so the loop
        /// waits without polling. Each event then waits out the pending one-shot delay, if any,
        /// plus 10 ms, and is raised through the handler that matches its type.
        /// </summary>
        private void EventDispatcher()
        {
            Console.WriteLine("EventDispatcher -" + DateTime.Now.ToString("o") + " Started...");

            while (!_timeToQuit)
            {
                try
                {
                    Console.WriteLine("EventDispatcher -" + DateTime.Now.ToString("o") + " Waiting for event to dispatch");

                    var nextEvent = _eventQueue.Take();

                    // The logged delay adds the fixed 10 ms to the pending one-shot delay; with
                    // 200 ms pending it reports 210 ms.
                    Console.WriteLine("EventDispatcher - " +
                                      DateTime.Now.ToString("o") +
                                      " Dispatching event " +
                                      nextEvent.Type +
                                      " in " +
                                      (_eventDispatcherDelayMs +
                                      10) +
                                      " ms");

                    // Reset after use, so only the first event taken after the delay was set waits
                    // for it; later events get just the 10 ms.
                    if (_eventDispatcherDelayMs > 0)
                    {
                        Thread.Sleep(_eventDispatcherDelayMs);
                        _eventDispatcherDelayMs = 0;
                    }

                    Thread.Sleep(10);

                    // In unresponsive mode the event has already been taken and delayed, and it is
                    // discarded here rather than put back.
                    if (_simulateTerminalUnresponsive) continue;

                    // Each case casts the arguments to the type its producer paired with that
                    // event type, and every producer in this class pairs them to match.
                    switch (nextEvent.Type)
                    {
                        case BaxiEventTypes.ON_DISPLAY_TEXT:
                            DisplayTextEventHandler((DisplayTextEventArgs) nextEvent.EvArgs);
                            break;
                        case BaxiEventTypes.ON_LOCAL_MODE:
                            LocalModeEventHandler((LocalModeEventArgs) nextEvent.EvArgs);
                            break;
                        case BaxiEventTypes.ON_PRINT_TEXT:
                            // Receipts are suppressed here at delivery, so toggling the switch
                            // also affects print events already in the queue.
                            if (!_transactionReceiptDisabled)
                                PrintTextEventHandler((PrintTextEventArgs) nextEvent.EvArgs);
                            break;
                        case BaxiEventTypes.ON_ERROR:
                            BaxiErrorEventHandler((BaxiErrorEventArgs) nextEvent.EvArgs);
                            break;
                        case BaxiEventTypes.ON_TERMINAL_READY:
                            TerminalReadyEventHandler((TerminalReadyEventArgs) nextEvent.EvArgs);
                            break;
                        case BaxiEventTypes.ON_STD_RSP:
                            StdRspReceivedHandler((StdRspReceivedArgs) nextEvent.EvArgs);
                            break;
                        case BaxiEventTypes.ON_TLD_RECEIVED:
                            TLDReceivedHandler((TLDReceivedArgs) nextEvent.EvArgs);
                            break;
                        case BaxiEventTypes.ON_LAST_FINANCIAL_RESULT:
                            LastFinancialResultEventHandler((LastFinancialResultEventArgs) nextEvent.EvArgs);
                            break;
                        case BaxiEventTypes.ON_JSON_RECEIVED:
                            JsonReceivedHandler((JsonReceivedArgs) nextEvent.EvArgs);
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                }
                catch (ThreadInterruptedException)
                {
                    //we get interrupted when closing the terminal, this is expected
                }
            }
        }

        /// <summary>
        /// Arms a decline for the next TransferAmount that reaches the normal path. A timeout or
        /// busy call in between leaves it armed.
        /// </summary>
        public void DeclineNextPayment()
        {
            _declinePayment = true;
        }

        /// <summary>
        /// Affects all print events, including reconciliation and timeout printouts, until it is
        /// called again with false.
        /// </summary>
        public void SimulateNoTransactionReceipt(bool noReceipt)
        {
            _transactionReceiptDisabled = noReceipt;
        }

        /// <summary>
        /// Can be called at any time, also between commands, to queue an unsolicited STATUS TLD
        /// record. The three card methods differ only in the second-to-last byte of the data.
        /// </summary>
        public void SimulateCardInserted()
        {
            _eventQueue.Add(new BaxiEvent(BaxiEventTypes.ON_TLD_RECEIVED,
                new TLDReceivedArgs
                {
                    TldType = "STATUS",
                    TldData = new byte[] {0x31, 0x30, 0x31, 0x33, 0x1F, 0x30, 0x30, 0x30, 0x31, 0x1F, 0x31, 0x1E}
                }));
        }

        public void SimulateCardRemoved()
        {
            _eventQueue.Add(new BaxiEvent(BaxiEventTypes.ON_TLD_RECEIVED,
                new TLDReceivedArgs
                {
                    TldType = "STATUS",
                    TldData = new byte[] {0x31, 0x30, 0x31, 0x33, 0x1F, 0x30, 0x30, 0x30, 0x31, 0x1F, 0x30, 0x1E}
                }));
        }

        /// <summary>
        /// The value persists across Open calls until it is set to false again.
        /// </summary>
        public void SimulateOpenTriggersComException(bool value)
        {
            _triggerComException = value;
        }

        public void SimulateCardSwiped()
        {
            _eventQueue.Add(new BaxiEvent(BaxiEventTypes.ON_TLD_RECEIVED,
                new TLDReceivedArgs
                {
                    TldType = "STATUS",
                    TldData = new byte[] {0x31, 0x30, 0x31, 0x33, 0x1F, 0x30, 0x30, 0x30, 0x31, 0x1F, 0x33, 0x1E}
                }));
        }

        /// <summary>
        /// Sets the timeout switch and the one-shot dispatch delay together. Administration and
        /// TransferAmount replace the delay with 200 ms on their timeout path, so the given delay
        /// applies to an Open timeout or simply to the next dispatched event, even when value is
        /// false.
        /// </summary>
        public void SimulateComTimeout(bool value, int eventDelayMs)
        {
            _simulateComTimeout = value;
            _eventDispatcherDelayMs = eventDelayMs;
        }

        /// <summary>
        /// One-shot switch, used up by the next TransferAmount unless a pending timeout takes
        /// precedence.
        /// </summary>
        public void SimulateTerminalBusy()
        {
            _simulateTerminalBusy = true;
        }

        /// <summary>
        /// Unlike the one-shot switches, this one stays set. Events dropped while it is on are not
        /// replayed when it is turned off.
        /// </summary>
        public void SimulateUnresponsive(bool value)
        {
            _simulateTerminalUnresponsive = value;
        }
    }
}
