/*
 * FakeRenvidexMonitor stands in for a real monitor by replaying a given list of monitor events on
 * a timer instead of reading any device. The constructor zips the events with an Rx timer, so each
 * subscriber gets the first event 30 seconds after subscribing and then one more every `period`
 * seconds until the list runs out. The lifecycle methods do nothing and return completed tasks, so
 * only subscribing drives the output. Static factories build box, terminal, renvidex and printer
 * events, and FullCycle strings them into a script that starts all-ok and then turns each fault on
 * and back off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using TORMEVEL.Contracts.Monitors;
using TORMEVEL.Monitor;

namespace TORMEVEL.Integrations.RENVIDEX
{
    public class FakeRenvidexMonitor : IMonitor
    {
        /// <summary>
        /// Both Observable.Timer and ToObservable are cold, so each subscription to Events starts
        /// its own timer and enumerates `events` again from the start.
        /// </summary>
        public FakeRenvidexMonitor(IEnumerable<IMonitorEvent> events, int period)
        {
            Name = "FakeRenvidexMonitor";
            // The 30-second first delay is fixed and does not depend on `period`; with period 5,
            // events arrive at 30s, 35s, 40s and so on.
            var timer = Observable.Timer(TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(period));
            // Zip holds the enumerated events in a queue until ticks arrive, and the selector
            // discards the tick value. The sequence completes after the last event has been
            // paired, so an empty list yields a stream that emits nothing.
            this.Events = Observable.Zip(events.ToObservable(), timer, (s, t) => s);
        }

        public IObservable<IMonitorEvent> Events { get; }
        public string Name { get; }

        /// <summary>
        /// This value is a constant and does not follow the `period` given to the constructor.
        /// </summary>
        public long Interval => 300000L;

        /// <summary>
        /// There is nothing to release here, because subscriptions to Events belong to whoever
        /// subscribed.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Pause, Reset, Stop, Resume and Start all return already-completed tasks and leave Events
        /// untouched, so a running replay cannot be halted or restarted through them.
        /// </summary>
        public Task Pause()
        {
            return Task.FromResult(true);
        }

        public Task Reset()
        {
            return Task.FromResult(true);
        }

        public Task Stop()
        {
            return Task.FromResult(true);
        }

        public Task Resume()
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// The callback is dropped, so update requests never cause extra events.
        /// </summary>
        public void SetRequestUpdateFunc(Action requestUpdate)
        {
        }

        public Task Start()
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// The box, terminal and renvidex details are merged into one "allOk" event, while each
        /// printer gets its own event. A new mutable list is returned on every call, so FullCycle
        /// can append to it.
        /// </summary>
        public static List<MonitorEvent> AllOk()
        {
            return new List<MonitorEvent>
            {
                new MonitorEvent("allOk", "allOk", BoxOk().details.Concat(TerminalOk().details).Concat(RenvidexOk().details).ToArray()),
                PrinterOk("RestaurantPrinter"),
                PrinterOk("KioskPrinter")
            };
        }

        /// <summary>
        /// Lock and switch are reported together. BoxOpen is locked with the switch open,
        /// BoxUnlocked is unlocked with the switch closed, and BoxOk is locked and closed.
        /// </summary>
        public static MonitorEvent BoxOpen() =>
            new MonitorEvent("box", "box",
                new Contracts.Monitors.MonitorEvent.MonitorEventBase[] {
                    new Contracts.Monitors.MonitorEvent.BoxSwitch.LockState("locked"),
                    new Contracts.Monitors.MonitorEvent.BoxSwitch.SwitchState("open") }
            );

        public static MonitorEvent BoxUnlocked() =>
            new MonitorEvent("box", "box",
                new Contracts.Monitors.MonitorEvent.MonitorEventBase[] {
                    new Contracts.Monitors.MonitorEvent.BoxSwitch.LockState("unlocked"),
                    new Contracts.Monitors.MonitorEvent.BoxSwitch.SwitchState("closed") }
            );

        public static MonitorEvent BoxOk() =>
            new MonitorEvent("box", "box",
                new Contracts.Monitors.MonitorEvent.MonitorEventBase[] {
                    new Contracts.Monitors.MonitorEvent.BoxSwitch.LockState("locked"),
                    new Contracts.Monitors.MonitorEvent.BoxSwitch.SwitchState("closed") }
            );

        /// <summary>
        /// Every terminal event carries both flags. The error and offline variants each set only
        /// one flag to true.
        /// </summary>
        public static MonitorEvent TerminalError() =>
            new MonitorEvent("terminal", "terminal",
                new Contracts.Monitors.MonitorEvent.MonitorEventBase[] {
                    new Contracts.Monitors.MonitorEvent.Terminal.FatalError(true),
                    new Contracts.Monitors.MonitorEvent.Terminal.Offline(false) });

        public static MonitorEvent TerminalOffline() =>
            new MonitorEvent("terminal", "terminal",
                new Contracts.Monitors.MonitorEvent.MonitorEventBase[] {
                    new Contracts.Monitors.MonitorEvent.Terminal.FatalError(false),
                    new Contracts.Monitors.MonitorEvent.Terminal.Offline(true) });

        public static MonitorEvent TerminalOk() =>
            new MonitorEvent("terminal", "terminal",
                new Contracts.Monitors.MonitorEvent.MonitorEventBase[] {
                    new Contracts.Monitors.MonitorEvent.Terminal.FatalError(false),
                    new Contracts.Monitors.MonitorEvent.Terminal.Offline(false)});

        public static MonitorEvent RenvidexStopped() =>
            new MonitorEvent("renvidex", "renvidex",
                new Contracts.Monitors.MonitorEvent.MonitorEventBase[] {
                    new Contracts.Monitors.MonitorEvent.RenvidexState("stopped") }
            );

        public static MonitorEvent RenvidexOk() =>
            new MonitorEvent("renvidex", "renvidex",
                new Contracts.Monitors.MonitorEvent.MonitorEventBase[] {
                    new Contracts.Monitors.MonitorEvent.RenvidexState("not stopped")}
            );

        /// <summary>
        /// The printer helpers below set exactly one flag by position, so their argument order must
        /// match the parameter order of PrinterEvent.
        /// </summary>
        public static MonitorEvent PrinterCoverOpen(string source) =>
            PrinterEvent(source, coverOpen: true);

        public static MonitorEvent PrinterCutterError(string source) =>
            PrinterEvent(source, false, true);

        public static MonitorEvent PrinterFatalError(string source) =>
            PrinterEvent(source, false, false, true);

        public static MonitorEvent PrinterOffline(string source) =>
            PrinterEvent(source, false, false, false, true);

        public static MonitorEvent PrinterOverTempError(string source) =>
            PrinterEvent(source, false, false, false, false, true);

        public static MonitorEvent PrinterPaperEmpty(string source) =>
            PrinterEvent(source, false, false, false, false, false, true);

        /// <summary>
        /// The source string is used both as the event's identifier and as its name. The six flags
        /// always appear in the same order, and any flag not passed defaults to false.
        /// </summary>
        private static MonitorEvent PrinterEvent(string source, bool coverOpen = false, bool cutterError = false, bool fatalError = false, bool offline = false, bool overTempError = false, bool paperEmpty = false) =>
            new MonitorEvent(source, source,
                new Contracts.Monitors.MonitorEvent.MonitorEventBase[] {
                    new Contracts.Monitors.MonitorEvent.Printer.CoverOpen(coverOpen),
                    new Contracts.Monitors.MonitorEvent.Printer.CutterError(cutterError),
                    new Contracts.Monitors.MonitorEvent.Printer.FatalError(fatalError),
                    new Contracts.Monitors.MonitorEvent.Printer.Offline(offline),
                    new Contracts.Monitors.MonitorEvent.Printer.OverTempError(overTempError),
                    new Contracts.Monitors.MonitorEvent.Printer.PaperEmpty(paperEmpty)});

        /// <summary>
        /// This gives the same flags as PrinterEvent(source) with every default left in place.
        /// </summary>
        public static MonitorEvent PrinterOk(string source) =>
            new MonitorEvent(source, source,
                new Contracts.Monitors.MonitorEvent.MonitorEventBase[] {
                    new Contracts.Monitors.MonitorEvent.Printer.CoverOpen(false),
                    new Contracts.Monitors.MonitorEvent.Printer.CutterError(false),
                    new Contracts.Monitors.MonitorEvent.Printer.FatalError(false),
                    new Contracts.Monitors.MonitorEvent.Printer.Offline(false),
                    new Contracts.Monitors.MonitorEvent.Printer.OverTempError(false),
                    new Contracts.Monitors.MonitorEvent.Printer.PaperEmpty(false)});

        /// <summary>
        /// The script holds 3 events from AllOk and 36 appended ones, 39 in all. With period 10,
        /// the last event is emitted at 30 + 38 × 10 = 410 seconds after subscribing.
        /// </summary>
        public static List<MonitorEvent> FullCycle()
        {
            List<MonitorEvent> input = AllOk();
            input.Add(BoxOpen());
            input.Add(BoxOk());
            input.Add(BoxUnlocked());
            input.Add(BoxOk());
            input.Add(TerminalError());
            input.Add(TerminalOk());
            input.Add(TerminalOffline());
            input.Add(TerminalOk());
            input.Add(RenvidexStopped());
            input.Add(RenvidexOk());
            // Printer events name their source explicitly. These strings must match the printer
            // names used in AllOk if a consumer is to pair them up.
            input.Add(PrinterCoverOpen("KioskPrinter"));
            input.Add(PrinterCoverOpen("RestaurantPrinter"));
            input.Add(PrinterOk("RestaurantPrinter"));
            input.Add(PrinterCutterError("RestaurantPrinter"));
            input.Add(PrinterOk("RestaurantPrinter"));
            input.Add(PrinterFatalError("RestaurantPrinter"));
            input.Add(PrinterOk("RestaurantPrinter"));
            input.Add(PrinterOffline("RestaurantPrinter"));
            input.Add(PrinterOk("RestaurantPrinter"));
            input.Add(PrinterOverTempError("RestaurantPrinter"));
            input.Add(PrinterOk("RestaurantPrinter"));
            input.Add(PrinterPaperEmpty("RestaurantPrinter"));
            input.Add(PrinterOk("RestaurantPrinter"));
            input.Add(PrinterCoverOpen("RestaurantPrinter"));
            input.Add(PrinterCoverOpen("KioskPrinter"));
            input.Add(PrinterOk("KioskPrinter"));
            input.Add(PrinterCutterError("KioskPrinter"));
            input.Add(PrinterOk("KioskPrinter"));
            input.Add(PrinterFatalError("KioskPrinter"));
            input.Add(PrinterOk("KioskPrinter"));
            input.Add(PrinterOffline("KioskPrinter"));
            input.Add(PrinterOk("KioskPrinter"));
            input.Add(PrinterOverTempError("KioskPrinter"));
            input.Add(PrinterOk("KioskPrinter"));
            input.Add(PrinterPaperEmpty("KioskPrinter"));
            input.Add(PrinterOk("KioskPrinter"));
            return input;
        }
    }
}
