/*
 * Simulates the terminal's replies to administration requests by adding fixed, ordered sequences
 * of BaxiEvent objects to the inherited event queue. Administration does one of four things: it
 * takes the inherited communication-timeout path, queues a scripted sequence for one of four
 * recognised codes, returns 0 without events for two further codes, or throws for any other code.
 * Each scripted sequence opens with a standard response of "00" and closes with a local-mode event
 * whose Result is 1, followed by a terminal-ready event.
 */
using System;
using BBS.BAXI;

namespace TORMEVEL.Integrations.Nets.Protocols
{
    /// <summary>
    /// Overrides only Administration; the event queue, the timeout flag, the delay field and the
    /// receipt texts come from FakeBaxiController.
    /// </summary>
    internal class Fake9550BaxiController : FakeBaxiController
    {
        public override int Administration(AdministrationArgs args)
        {
            // The timeout simulation takes precedence over AdmCode: no switch case runs, and the
            // method still returns 1 after setting a 200 ms dispatcher delay and calling
            // GenerateCommTimeout.
            if (_simulateComTimeout)
            {
                _eventDispatcherDelayMs = 200;
                GenerateCommTimeout();
                return 1;
            }

            switch (args.AdmCode)
            {
                // This is the longest sequence: a standard response, two display texts, the
                // reconciliation receipt, four INFO TLD events, then local mode and terminal
                // ready, added in that order.
                case 0x3130:
                {
                    var stdRsp = new StdRspReceivedArgs
                    {
                        Response = "00"
                    };
                    _eventQueue.Add(new BaxiEvent(BaxiEventTypes.ON_STD_RSP, stdRsp));

                    var displayText1 = new DisplayTextEventArgs(0, 0, "DAGSAVSLUT 1VÄNTAR 1");
                    _eventQueue.Add(new BaxiEvent(BaxiEventTypes.ON_DISPLAY_TEXT, displayText1));

                    var displayText2 = new DisplayTextEventArgs(0, 0, "UTSKRIFT PÅGÅR");
                    _eventQueue.Add(new BaxiEvent(BaxiEventTypes.ON_DISPLAY_TEXT, displayText2));

                    var receiptData = new PrintTextEventArgs(RECONCILIATION_RECEIPT);
                    _eventQueue.Add(new BaxiEvent(BaxiEventTypes.ON_PRINT_TEXT, receiptData));

                    // The TLD payloads are fixed byte arrays passed through unchanged; the three
                    // arrays after this one are identical except at their twelfth and thirteenth
                    // bytes.
                    _eventQueue.Add(new BaxiEvent(BaxiEventTypes.ON_TLD_RECEIVED, new TLDReceivedArgs
                    {
                        TldType = "INFO",
                        TldData = new byte[]
                        {
                            0x34, 0x30, 0x30, 0x30, 0x1F, 0x30, 0x30, 0x32, 0x33, 0x1F, 0x37, 0x37, 0x31, 0x37,
                            0x32, 0x35, 0x32, 0x37, 0x33, 0x32, 0x30, 0x31, 0x34, 0x30, 0x31, 0x31, 0x35, 0x31,
                            0x38, 0x31, 0x34, 0x31, 0x36, 0x1E
                        }
                    }));
                    _eventQueue.Add(new BaxiEvent(BaxiEventTypes.ON_TLD_RECEIVED, new TLDReceivedArgs
                    {
                        TldType = "INFO",
                        TldData = new byte[]
                        {
                            52, 48, 48, 49, 31, 48, 48, 52, 49, 31, 48, 53, 48, 48, 48, 48, 43, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 28, 30
                        }
                    }));

                    _eventQueue.Add(new BaxiEvent(BaxiEventTypes.ON_TLD_RECEIVED, new TLDReceivedArgs
                    {
                        TldType = "INFO",
                        TldData = new byte[]
                        {
                            52, 48, 48, 49, 31, 48, 48, 52, 49, 31, 48, 54, 48, 48, 48, 48, 43, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 28, 30
                        }
                    }));

                    _eventQueue.Add(new BaxiEvent(BaxiEventTypes.ON_TLD_RECEIVED, new TLDReceivedArgs
                    {
                        TldType = "INFO",
                        TldData = new byte[]
                        {
                            52, 48, 48, 49, 31, 48, 48, 52, 49, 31, 52, 49, 48, 48, 48, 48, 43, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 28, 30
                        }
                    }));

                    var localModeArgs = new LocalModeEventArgs {Result = 1};
                    _eventQueue.Add(new BaxiEvent(BaxiEventTypes.ON_LOCAL_MODE, localModeArgs));
                    _eventQueue.Add(new BaxiEvent(BaxiEventTypes.ON_TERMINAL_READY, new TerminalReadyEventArgs {}));
                    break;
                }
                // A short sequence with no display or print step: only the standard response,
                // local mode and terminal ready.
                case 0x3131:
                {
                    var stdRsp = new StdRspReceivedArgs
                    {
                        Response = "00"
                    };
                    _eventQueue.Add(new BaxiEvent(BaxiEventTypes.ON_STD_RSP, stdRsp));

                    var localModeArgs = new LocalModeEventArgs {Result = 1};
                    _eventQueue.Add(new BaxiEvent(BaxiEventTypes.ON_LOCAL_MODE, localModeArgs));
                    _eventQueue.Add(new BaxiEvent(BaxiEventTypes.ON_TERMINAL_READY, new TerminalReadyEventArgs {}));
                    break;
                }
                // Adds a single display text between the standard response and the closing
                // local-mode and terminal-ready events.
                case 0x3138:
                {
                    var stdRsp = new StdRspReceivedArgs
                    {
                        Response = "00"
                    };
                    _eventQueue.Add(new BaxiEvent(BaxiEventTypes.ON_STD_RSP, stdRsp));

                    var displayText1 = new DisplayTextEventArgs(0, 0, "INGA S&F");
                    _eventQueue.Add(new BaxiEvent(BaxiEventTypes.ON_DISPLAY_TEXT, displayText1));

                    var localModeArgs = new LocalModeEventArgs {Result = 1};
                    _eventQueue.Add(new BaxiEvent(BaxiEventTypes.ON_LOCAL_MODE, localModeArgs));
                    _eventQueue.Add(new BaxiEvent(BaxiEventTypes.ON_TERMINAL_READY, new TerminalReadyEventArgs {}));
                    break;
                }

                // print latest offline file
                case 0x313A:
                {
                    // Follows the first case but drops its first display text and all TLD events,
                    // and prints the offline-transactions receipt instead of the reconciliation
                    // receipt.
                    var stdRsp = new StdRspReceivedArgs
                    {
                        Response = "00"
                    };
                    _eventQueue.Add(new BaxiEvent(BaxiEventTypes.ON_STD_RSP, stdRsp));

                    var displayText2 = new DisplayTextEventArgs(0, 0, "UTSKRIFT PÅGÅR");
                    _eventQueue.Add(new BaxiEvent(BaxiEventTypes.ON_DISPLAY_TEXT, displayText2));

                    var receiptData = new PrintTextEventArgs(OFFLINE_TRANSACTIONS_RECEIPT);
                    _eventQueue.Add(new BaxiEvent(BaxiEventTypes.ON_PRINT_TEXT, receiptData));

                    var localModeArgs = new LocalModeEventArgs {Result = 1};
                    _eventQueue.Add(new BaxiEvent(BaxiEventTypes.ON_LOCAL_MODE, localModeArgs));
                    _eventQueue.Add(new BaxiEvent(BaxiEventTypes.ON_TERMINAL_READY, new TerminalReadyEventArgs {}));
                    break;
                }

                // These two codes return 0 at once and queue no events, unlike the scripted cases,
                // which return 1.
                case 0x313C:
                {
                    return 0;
                }
                case 0x313D:
                {
                    return 0;
                }
                default:
                    // Any AdmCode not listed above is rejected by throwing rather than by
                    // returning a status.
                    throw new ArgumentOutOfRangeException();
            }

            // Reached only by the four scripted cases, after all of their events have been queued.
            return 1;
        }
    }
}
