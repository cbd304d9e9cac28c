/*
 * Wraps a payment-terminal controller obtained from a factory. It connects on demand when a
 * command is sent and republishes the controller's many events to observers as a single stream of
 * EventArgs. ConnectAsync builds the merged published stream and wires internal subscriptions that
 * track connection, terminal-ready and card state, then opens the controller and waits for a local
 * mode result. The SendAsync overloads connect if needed, refuse while a card is flagged inserted,
 * may wait for a terminal-ready event, and invoke the controller through Send. Connected,
 * CardInserted and _doWaitForTerminalReady are shared state, changed both by the send path and by
 * event handlers running on the task pool.
 */
using System;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using BBS.BAXI;
using TORMEVEL.Contracts;
using TORMEVEL.Integrations.Nets.Protocols.Baxi;
using TORMEVEL.Integrations.Nets.Protocols.Baxi.Commands;
using log4net;

namespace TORMEVEL.Integrations.Nets.Protocols {
  /// <summary>
  /// Observers get the controller's events through Subscribe; each SendAsync also returns a
  /// replayed view of the events that follow its command.
  /// </summary>
  public class NetsTerminalClient : IObservable<EventArgs> {
    private readonly ILog _log = LogManager.GetLogger(typeof(NetsTerminalClient));
    private readonly BaxiControllerFactory _baxiControllerFactory;

    /// <summary>
    /// Serializes SetCardState, because the timer callback calls it from a pool thread while TLD
    /// events call it from the event stream.
    /// </summary>
    protected readonly object CardStatusLock = new object();
    /// <summary>
    /// One-shot timer that flips CardInserted back to false two minutes after the last insert
    /// report.
    /// </summary>
    private Timer _cardStateTimer;

    private Action _onConnectedAction;
    /// <summary>
    /// Raised when Open or a command is issued, and cleared by a terminal-ready event, an error
    /// event, a failed send or a finished wait.
    /// </summary>
    private bool _doWaitForTerminalReady;

    private IDisposable _errorEventSubscribtion;
    private IDisposable _localModeErrorSubscribtion;
    private IDisposable _cardStateSubscription;
    private IDisposable _terminalReadyEventSubscribtion;
    private IDisposable _mainEventSubscription;

    public DesiredNetsSettings _netsSettings;

    public bool Connected { get; private set; }
    public bool CardInserted { get; private set; }

    public IBaxiController Baxi { get; private set; }
    /// <summary>
    /// Null until ConnectAsync assigns it, so Subscribe only works after a connection attempt has
    /// run.
    /// </summary>
    private IObservable<EventArgs> Events { get; set; }

    public NetsTerminalClient(BaxiControllerFactory baxiControllerFactory, DesiredNetsSettings netsSettings) {
      _baxiControllerFactory = baxiControllerFactory;
      _netsSettings = netsSettings;
    }

    /// <summary>
    /// The action runs right after Open is issued, before the local mode result arrives.
    /// </summary>
    public void OnConnected(Action onConnectedAction) {
      _onConnectedAction = onConnectedAction;
    }

    public IDisposable Subscribe(IObserver<EventArgs> observer) {
      return Events.Subscribe(observer);
    }

    /// <summary>
    /// Each FromEventPattern attaches its handler to whatever Baxi holds at the moment Connect is
    /// called. The handlers are removed again when the connection returned by Connect is disposed.
    /// </summary>
    private IConnectableObservable<EventArgs> CreateObservableForBaxiEvents() {
      // Combine different types of events into a single observable sequence
      // NOTE: One event-source gets published to two subscribers, so subscriptions won't all work without Publish()
      return Observable.Merge<EventArgs>(
          Observable.FromEventPattern<BaxiErrorEventHandler, BaxiErrorEventArgs>(
                  e => { Baxi.OnError += e; },
                  e => { Baxi.OnError -= e; })
              .Select(m => m.EventArgs),
          Observable.FromEventPattern<LocalModeEventHandler, LocalModeEventArgs>(
                  e => { Baxi.OnLocalMode += e; },
                  e => { Baxi.OnLocalMode -= e; })
              .Select(m => m.EventArgs),
          Observable.FromEventPattern<DisplayTextEventHandler, DisplayTextEventArgs>(
                  e => { Baxi.OnDisplayText += e; },
                  e => { Baxi.OnDisplayText -= e; })
              .Select(m => m.EventArgs),
          Observable.FromEventPattern<JsonReceivedHandler, JsonReceivedArgs>(
                  e => { Baxi.OnJsonReceived += e; },
                  e => { Baxi.OnJsonReceived -= e; })
              .Select(m => m.EventArgs),
          Observable.FromEventPattern<LastFinancialResultEventHandler, LastFinancialResultEventArgs>(
                  e => { Baxi.OnLastFinancialResult += e; },
                  e => { Baxi.OnLastFinancialResult -= e; })
              .Select(m => m.EventArgs),
          Observable.FromEventPattern<PrintTextEventHandler, PrintTextEventArgs>(
                  e => { Baxi.OnPrintText += e; },
                  e => { Baxi.OnPrintText -= e; })
              .Select(m => m.EventArgs),
          Observable.FromEventPattern<StdRspReceivedHandler, StdRspReceivedArgs>(
                  e => { Baxi.OnStdRsp += e; },
                  e => { Baxi.OnStdRsp -= e; })
              .Select(m => m.EventArgs),
          Observable.FromEventPattern<TerminalReadyEventHandler, TerminalReadyEventArgs>(
                  e => { Baxi.OnTerminalReady += e; },
                  e => { Baxi.OnTerminalReady -= e; })
              .Select(m => m.EventArgs),
          Observable.FromEventPattern<TLDReceivedHandler, TLDReceivedArgs>(
                  e => { Baxi.OnTLDReceived += e; },
                  e => { Baxi.OnTLDReceived -= e; })
              .Select(m => m.EventArgs)
           ).Publish();
    }

    /// <summary>
    /// Also cancels any pending terminal-ready wait, so the next SendAsync reconnects instead of
    /// waiting.
    /// </summary>
    private void HandleErrorEvent(BaxiErrorEventArgs evArgs) {
      Connected = false;
      _doWaitForTerminalReady = false;
      _log.Debug($"Connection state set to \"disconnected\" due to baxi error event ({evArgs?.ErrorCode} : {evArgs?.ErrorString})");
    }

    /// <summary>
    /// Only local mode events whose Result is Unknown are routed here, by the filter in
    /// SetupEventSubscriptions.
    /// </summary>
    private void HandleLocalModeError(LocalModeEventArgs evArgs) {
      Connected = false;
      _log.Debug($"Connection state set to \"disconnected\" due to unknown baxi local mode result  [{evArgs.Result} ({evArgs.RejectionSource}:{evArgs.RejectionReason})]");
    }

    /// <summary>
    /// Handles OnError of the merged stream, not a controller error event.
    /// </summary>
    private void HandleErrorException(Exception e) {
      Connected = false;
      _log.Debug($@"Connection state set to ""disconnected"" due to an exception on the event stream ({e.Message})");
    }

    /// <summary>
    /// Each call replaces any running timer. For example, an insert at time T schedules
    /// SetCardState(false) at T+2 min; a second insert at T+1 min moves that to T+3 min. A period
    /// of -1 ms means the timer fires once.
    /// </summary>
    protected void SetCardState(bool isInserted) {
      lock (CardStatusLock) {
        if (_cardStateTimer != null) {
          _cardStateTimer.Dispose();
          _cardStateTimer = null;
        }

        CardInserted = isInserted;

        _log.Debug("Card " + (CardInserted ? "Inserted" : "Removed"));

        if (isInserted) {
          var twoMinutes = TimeSpan.FromMinutes(2);
          _cardStateTimer = new Timer(t => { SetCardState(false); }, null, twoMinutes, TimeSpan.FromMilliseconds(-1));
        }
      }
    }

    /// <summary>
    /// Makes at most three attempts and stops as soon as Connected is true. connectAttempts is
    /// decremented in the loop test, so the delays are 3-(2+1)=0 s, then 1 s, then 2 s. Failures on
    /// the first two attempts are logged and retried; the third failure is rethrown.
    /// </summary>
    private async Task ConnectAsync() {
      var connectAttempts = 3;

      while (!Connected && connectAttempts-- > 0) {
        _log.Debug($"Connecting to terminal (Attempt {3 - connectAttempts}/{3})...");

        // Every attempt starts from no subscriptions and a closed controller, so handlers bound to
        // an earlier controller do not stay attached.
        DisposeEventSubscriptions();
        DisconnectBaxiController();

        Baxi = _baxiControllerFactory.GetBaxiController();

        // Wait before attempting to connect to terminal
        var delay = TimeSpan.FromSeconds(3 - (connectAttempts + 1));
        _log.Debug($"Waiting {delay} before attempting to connect...");
        await Task.Delay(delay).ConfigureAwait(false);

        try {
          var connectableEvents = CreateObservableForBaxiEvents();
          // Events first holds the connectable stream so Connect can hook the new controller. It
          // is then rewrapped with ObserveOn, which makes every later subscriber receive events on
          // the task pool.
          Events = connectableEvents;
          _mainEventSubscription = connectableEvents.Connect();
          Events = Events.ObserveOn(TaskPoolScheduler.Default);

          // Subscriptions must exist before ConnectBaxiController issues Open, so error and local
          // mode events from the open are tracked.
          SetupEventSubscriptions();

          await ConnectBaxiController().ConfigureAwait(false);

          Connected = true;
        } catch (Exception e) {
          _log.Debug($"Failed to connect to terminal. {e.GetType()} - {e.Message}", e);

          // connectAttempts is 0 only on the last attempt; the controller is scrapped here so the
          // factory has to supply a fresh one next time.
          if (connectAttempts == 0) {
            DisposeEventSubscriptions();
            DisconnectBaxiController();
            _baxiControllerFactory.ScrapBaxiController();
            throw;
          }
        }
      }
    }

    private void SetupEventSubscriptions() {
      _log.Debug("Subscribing to baxi events");

      var errorEvents = Events.OfType<BaxiErrorEventArgs>();
      var localModeErrorEvent = Events.OfType<LocalModeEventArgs>();
      var terminalReadyEvent = Events.OfType<TerminalReadyEventArgs>();
      // Extracts tag "1013" from each TLD payload and drops events where the lookup yields null.
      var cardStateEvent = Events.OfType<TLDReceivedArgs>().Select(evArgs => {
        Baxi.GetTLDTag(new byte[] { (byte)'1', (byte)'0', (byte)'1', (byte)'3' }, evArgs.TldData, out var cardStatusFlag);
        return cardStatusFlag;
      }).Where(data => data != null);

      _errorEventSubscribtion = errorEvents.Subscribe(
          HandleErrorEvent,
          HandleErrorException);

      _localModeErrorSubscribtion = localModeErrorEvent.Where(ev => ev.Result == (int)LocalModeResult.Unknown).Subscribe(HandleLocalModeError);

      _terminalReadyEventSubscribtion = terminalReadyEvent.Subscribe(ev => _doWaitForTerminalReady = false);

      // A first byte of '1' marks the card as inserted; any other value marks it as removed.
      _cardStateSubscription = cardStateEvent.Select(ev => ev[0] == (byte)'1').Subscribe(SetCardState);
    }

    /// <summary>
    /// Also resets CardInserted, since card state is unknown once its events are no longer
    /// observed.
    /// </summary>
    private void DisposeEventSubscriptions() {
      _log.Debug("Disposing baxi event subscriptions...");

      _cardStateSubscription?.Dispose();
      _errorEventSubscribtion?.Dispose();
      _localModeErrorSubscribtion?.Dispose();
      _terminalReadyEventSubscribtion?.Dispose();
      _cardStateTimer?.Dispose();
      _mainEventSubscription?.Dispose();

      _cardStateSubscription = null;
      _errorEventSubscribtion = null;
      _localModeErrorSubscribtion = null;
      _terminalReadyEventSubscribtion = null;
      _cardStateTimer = null;
      CardInserted = false;
      _mainEventSubscription = null;

      _log.Debug("Baxi event subscriptions disposed");
    }

    /// <summary>
    /// Waits for the first local mode event after Open. It completes early and empty if an error
    /// event arrives first, and throws TimeoutException once 65 seconds have passed.
    /// </summary>
    private async Task ConnectBaxiController() {
      var errorSubscription = null as IDisposable;
      try {
        var openEvents = Send(Baxi.Open);
        _onConnectedAction?.Invoke();

        var errorEvent = null as BaxiErrorEventArgs;

        var errorEvents = openEvents.OfType<BaxiErrorEventArgs>();
        var localModeEvents = openEvents.OfType<LocalModeEventArgs>().TakeUntil(errorEvents);
        var eventTimeout = DateTimeOffset.Now.Add(TimeSpan.FromSeconds(65));
        var timedLocalModeEvents = localModeEvents.Timeout(eventTimeout);
        // This is the first subscription to the ref-counted replay, so it connects it. The later
        // await therefore still sees every event recorded since that point.
        errorSubscription = errorEvents.Subscribe(e => errorEvent = e);
        var localMode = await timedLocalModeEvents.FirstOrDefaultAsync();

        // Checked before localMode, because TakeUntil on an error leaves localMode null.
        if (errorEvent != null) {
          throw new BaxiCommandException(errorEvent.ErrorCode, errorEvent.ErrorString);
        }

        // Any result other than AdminSuccess fails the attempt, including null from a stream that
        // ended without a local mode event.
        if (localMode == null || localMode.Result != (int)LocalModeResult.AdminSuccess) {
          throw new InvalidOperationException($"Unexpected local mode result \"{localMode?.Result}\" ({(localMode != null ? ((LocalModeResult)localMode.Result).ToString() : "Null")})");
        }

        _doWaitForTerminalReady = true;
      } catch (BaxiCommandException e) {
        // Code 7102 is only logged; it is still rethrown, so the attempt counts as failed.
        if (e.ErrorCode == 7102) {
          _log.Warn("Baxi controller connection already opened");
        }

        throw;
      } finally {
        errorSubscription?.Dispose();
      }

      _log.InfoFormat($@"Terminal settings - Com Port: {Baxi.ComPort}, Driver: {Baxi.SerialDriver}, Extended Local Mode: {Baxi.UseExtendedLocalMode}, Terminal Ready Signaling: {Baxi.TerminalReady}");
    }

    /// <summary>
    /// A COMException from Close is logged and swallowed; Connected is cleared either way.
    /// </summary>
    public void DisconnectBaxiController() {
      try {
        Baxi?.Close();
      } catch (COMException e) {
        _log.Warn($"Failed to close baxi in a controlled manner, error {e.ErrorCode}", e);
      }

      Connected = false;
    }

    /// <summary>
    /// Steps run in a fixed order: connect, reject with code 5000 if a card is inserted, wait up to
    /// 3 s for terminal ready, then send. Exceptions from ConnectAsync or Send propagate to the
    /// caller.
    /// </summary>
    public async Task<IObservable<EventArgs>> SendAsync(AdministrationArgs args) {
      _log.Debug("Sending Administration command");

      if (!Connected) {
        _log.Debug("Terminal not connected, connecting...");
        await ConnectAsync().ConfigureAwait(false);
      }

      if (CardInserted)
        throw new BaxiCommandException(5000, "Card inserted");

      if (_doWaitForTerminalReady)
        await WaitForTerminalReady(TimeSpan.FromSeconds(3)).ConfigureAwait(false);

      return Send(Baxi.Administration, args);
    }

    /// <summary>
    /// Same sequence as the Administration overload, for a payment request.
    /// </summary>
    public async Task<IObservable<EventArgs>> SendAsync(TransferAmountArgs args) {
      _log.Debug("Sending payment request");

      if (!Connected) {
        _log.Debug("Terminal not connected, connecting...");
        await ConnectAsync().ConfigureAwait(false);
      }

      if (CardInserted) {
        throw new BaxiCommandException(5000, "Card inserted");
      }

      if (_doWaitForTerminalReady) {
        await WaitForTerminalReady(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
      }

      return Send(Baxi.TransferAmount, args);
    }

    /// <summary>
    /// Returns at once when the controller's TerminalReady setting is 0 or less. A missing ready
    /// event or any exception is only logged, so the command is sent anyway.
    /// </summary>
    private async Task WaitForTerminalReady(TimeSpan timeout) {
      if (Baxi.TerminalReady <= 0) {
        _log.Debug("Terminal ready event signaling not activated");
        return;
      }

      _log.Debug($@"Waiting for terminal ready event");

      var disposable = null as IDisposable;
      try {
        var eventTimeout = DateTimeOffset.Now.Add(timeout);
        // TakeUntil with an absolute time completes the stream at the deadline, so
        // FirstOrDefaultAsync yields null after the timeout instead of throwing.
        var terminalReadyEvent = Events.OfType<TerminalReadyEventArgs>().TakeUntil(eventTimeout).Replay();

        // Buffering starts before the flag is re-read, so a ready event that arrives in between is
        // still returned by the await.
        disposable = terminalReadyEvent.Connect();
        if (_doWaitForTerminalReady) {
          var readyEvent = await terminalReadyEvent.FirstOrDefaultAsync();
          if (readyEvent == null) {
            _log.Warn($@"No terminal ready event received");
          } else {
            _log.Debug($@"Terminal ready event received");
          }
        } else {
          _log.Debug($@"Terminal ready already signaled, no need to wait");
        }
      } catch (Exception e) {
        // Ignore exceptions..
        _log.Warn($"Exception occurred while waiting for terminal ready event", e);
      } finally {
        disposable?.Dispose();
        // Cleared even after a timeout or exception, so each command waits at most once.
        _doWaitForTerminalReady = false;
      }
    }

    /// <summary>
    /// The replayed, ref-counted view is created before the call, so callers share one underlying
    /// subscription. Subscribers that join later still receive events recorded after the first one
    /// connected it.
    /// </summary>
    private IObservable<EventArgs> Send<T>(Func<T, int> baxiMethod, T args) {
      _log.Debug("Sending " + baxiMethod.Method.Name + " request...");

      var baxiEventSource = Events.Replay().RefCount();

      try {
        // Set before invoking, so the next command waits for the terminal-ready event that follows
        // this one.
        _doWaitForTerminalReady = true;
        var result = baxiMethod(args);

        _log.Debug($@"""{baxiMethod.Method.Name}"" request result {result} ({(result == 1 ? "Success" : $"Failure - Reject Code: {Baxi.MethodRejectCode} ({Baxi.MethodRejectInfo})")})");

        // A result of 1 means success; any other value is raised with the controller's reject code
        // and info.
        if (result != 1) {
          throw new BaxiCommandException(Baxi.MethodRejectCode, Baxi.MethodRejectInfo);
        }
      } catch (Exception e) {
        _doWaitForTerminalReady = false;
        _log.Debug("BAXI request \"" + baxiMethod.Method.Name + "\" failed due to exception");
        // Any failure marks the client disconnected so the next SendAsync reconnects. Non-BAXI
        // exceptions are wrapped in InvalidOperationException.
        Connected = false;
        _log.Warn("Connection status set to \"disconnected\" due an exception while sending request", e);
        if (e is BaxiCommandException)
          throw;

        throw new InvalidOperationException("Bad terminal state", e);
      }

      return baxiEventSource;
    }

    /// <summary>
    /// Parameterless twin of Send&lt;T&gt;, used for Open, with the same failure handling.
    /// </summary>
    private IObservable<EventArgs> Send(Func<int> paramlessBaxiMethod) {
      _log.Debug("Sending \"" + paramlessBaxiMethod.Method.Name + "\" request...");

      var baxiEventSource = Events.Replay().RefCount();

      try {
        _doWaitForTerminalReady = true;
        var result = paramlessBaxiMethod();

        _log.Debug($@"""{paramlessBaxiMethod.Method.Name}"" request result {(result == 1 ? "Success" : "Failure")} - Reject Code: {Baxi.MethodRejectCode}");

        if (result != 1) {
          throw new BaxiCommandException(Baxi.MethodRejectCode, Baxi.MethodRejectInfo);
        }
      } catch (Exception e) {
        _doWaitForTerminalReady = false;
        _log.Debug("BAXI request \"" + paramlessBaxiMethod.Method.Name + "\" failed due to exception");
        Connected = false;
        _log.Warn("Connection status set to \"disconnected\" due an exception while sending request", e);
        if (e is BaxiCommandException)
          throw;
        throw new InvalidOperationException("Bad terminal state", e);
      }

      return baxiEventSource;
    }

    /// <summary>
    /// After Close, Baxi is null and the next SendAsync reconnects through ConnectAsync. The forced
    /// collection and finalizer wait let the released controller's objects be finalized before
    /// Close returns.
    /// </summary>
    public void Close() {
      DisposeEventSubscriptions();
      DisconnectBaxiController();
      _baxiControllerFactory.ScrapBaxiController();

      Baxi = null;

      GC.Collect();
      GC.WaitForPendingFinalizers();
    }
  }
}
