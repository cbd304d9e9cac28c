/*
 * Builds six printer fault rules bound to one printer source. Each Trigger needs a detail whose
 * code starts with the full nested type name of one Printer status, on an event whose sourceId
 * equals the given source. Each Condition repeats that filter, casts the matching details to that
 * status type and holds when any of them has its flag set. Events from other sources never trigger
 * these rules.
 */
using TORMEVEL.Contracts.Monitors;
using System.Collections.Generic;
using System.Linq;

namespace TORMEVEL.OpenCloseRules
{
    public class PrinterErrors
    {
        /// <summary>
        /// Every lambda captures source, so each call yields rules for that one printer. The
        /// sourceId test depends only on the event, so a mismatch rejects all of its details at
        /// once.
        /// </summary>
        public static List<Rule<MonitorEvent>> ErrorList(string source)
        {
            // A PaperEmpty detail with paperEmpty false makes Trigger true but Condition false;
            // with true, both hold.
            var PaperEmpty = new Rule<MonitorEvent>
            {
                Trigger = e => e.details.Any(
                    d => d.code.StartsWith("TORMEVEL.Contracts.Monitors." + nameof(MonitorEvent) + "+" + nameof(MonitorEvent.Printer) + "+" + nameof(MonitorEvent.Printer.PaperEmpty)) && e.sourceId == source),
                Condition = e => e.details.Where(
                    d => d.code.StartsWith("TORMEVEL.Contracts.Monitors." + nameof(MonitorEvent) + "+" + nameof(MonitorEvent.Printer) + "+" + nameof(MonitorEvent.Printer.PaperEmpty)) && e.sourceId == source)
                .Any(d => ((MonitorEvent.Printer.PaperEmpty)d).paperEmpty)
            };

            // Condition relies on each matching detail really being a CoverOpen instance, because
            // the cast throws otherwise.
            var CoverOpen = new Rule<MonitorEvent>
            {
                Trigger = e => e.details.Any(
                    d => d.code.StartsWith("TORMEVEL.Contracts.Monitors." + nameof(MonitorEvent) + "+" + nameof(MonitorEvent.Printer) + "+" + nameof(MonitorEvent.Printer.CoverOpen)) && e.sourceId == source),
                Condition = e => e.details.Where(
                    d => d.code.StartsWith("TORMEVEL.Contracts.Monitors." + nameof(MonitorEvent) + "+" + nameof(MonitorEvent.Printer) + "+" + nameof(MonitorEvent.Printer.CoverOpen)) && e.sourceId == source)
                .Any(d => ((MonitorEvent.Printer.CoverOpen)d).coverOpen)
            };

            // One matching detail from this source with cutterError true is enough, even if other
            // matching details report false.
            var CutterError = new Rule<MonitorEvent>
            {
                Trigger = e => e.details.Any(
                    d => d.code.StartsWith("TORMEVEL.Contracts.Monitors." + nameof(MonitorEvent) + "+" + nameof(MonitorEvent.Printer) + "+" + nameof(MonitorEvent.Printer.CutterError)) && e.sourceId == source),
                Condition = e => e.details.Where(
                    d => d.code.StartsWith("TORMEVEL.Contracts.Monitors." + nameof(MonitorEvent) + "+" + nameof(MonitorEvent.Printer) + "+" + nameof(MonitorEvent.Printer.CutterError)) && e.sourceId == source)
                .Any(d => ((MonitorEvent.Printer.CutterError)d).cutterError)
            };

            // Condition is false when the event carries no Offline detail, because Any on an empty
            // filter returns false.
            var Offline = new Rule<MonitorEvent>
            {
                Trigger = e => e.details.Any(
                    d => d.code.StartsWith("TORMEVEL.Contracts.Monitors." + nameof(MonitorEvent) + "+" + nameof(MonitorEvent.Printer) + "+" + nameof(MonitorEvent.Printer.Offline)) && e.sourceId == source),
                Condition = e => e.details.Where(
                    d => d.code.StartsWith("TORMEVEL.Contracts.Monitors." + nameof(MonitorEvent) + "+" + nameof(MonitorEvent.Printer) + "+" + nameof(MonitorEvent.Printer.Offline)) && e.sourceId == source)
                .Any(d => ((MonitorEvent.Printer.Offline)d).offline)
            };

            // The test is a prefix check, so a detail code that merely starts with this type name
            // also matches.
            var OverTempError = new Rule<MonitorEvent>
            {
                Trigger = e => e.details.Any(
                    d => d.code.StartsWith("TORMEVEL.Contracts.Monitors." + nameof(MonitorEvent) + "+" + nameof(MonitorEvent.Printer) + "+" + nameof(MonitorEvent.Printer.OverTempError)) && e.sourceId == source),
                Condition = e => e.details.Where(
                    d => d.code.StartsWith("TORMEVEL.Contracts.Monitors." + nameof(MonitorEvent) + "+" + nameof(MonitorEvent.Printer) + "+" + nameof(MonitorEvent.Printer.OverTempError)) && e.sourceId == source)
                .Any(d => ((MonitorEvent.Printer.OverTempError)d).overTempError)
            };

            // FatalError is the last rule returned, and the list keeps the order in which the
            // rules are declared.
            var FatalError = new Rule<MonitorEvent>
            {
                Trigger = e => e.details.Any(
                    d => d.code.StartsWith("TORMEVEL.Contracts.Monitors." + nameof(MonitorEvent) + "+" + nameof(MonitorEvent.Printer) + "+" + nameof(MonitorEvent.Printer.FatalError)) && e.sourceId == source),
                Condition = e => e.details.Where(
                    d => d.code.StartsWith("TORMEVEL.Contracts.Monitors." + nameof(MonitorEvent) + "+" + nameof(MonitorEvent.Printer) + "+" + nameof(MonitorEvent.Printer.FatalError)) && e.sourceId == source)
                .Any(d => ((MonitorEvent.Printer.FatalError)d).fatalError)
            };

            // All rules to open/close monitor
            return new List<Rule<MonitorEvent>>
            {
                PaperEmpty,
                CoverOpen,
                CutterError,
                Offline,
                OverTempError,
                FatalError
            };
        }
    }
}
