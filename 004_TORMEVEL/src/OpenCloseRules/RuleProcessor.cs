/*
 * Applies rules made of a Trigger and a Condition predicate to one event. If no rule triggers,
 * nothing runs. If at least one triggered rule also meets its Condition, ifConditioned runs, and
 * otherwise ifTriggered runs. At most one of the two actions runs per call. TerminalErrors
 * supplies two such rules for terminal monitor events.
 */
using System;
using TORMEVEL.Contracts.Monitors;
using System.Linq;
using System.Collections.Generic;

namespace TORMEVEL.OpenCloseRules
{
    public class RuleProcessor
    {
        public static void ProcessRule<T>(IEnumerable<Rule<T>> rules, Action<T> ifTriggered, Action<T> ifConditioned, T possibleEvent)
        {
            // A missing Trigger or Condition counts as false. The queries are deferred, so Any
            // re-runs the predicates.
            var triggeredRules = rules.Where(r => r.Trigger != null && r.Trigger(possibleEvent));
            var conditionedRules = triggeredRules.Where(r => r.Condition != null && r.Condition(possibleEvent));
            if(triggeredRules.Any())
            {
                if(conditionedRules.Any())
                {
                    if(ifConditioned != null) ifConditioned(possibleEvent);
                }
                else
                {
                    if(ifTriggered != null) ifTriggered(possibleEvent);
                }
            }
        }

    }

    public class TerminalErrors
    {
        public static List<Rule<MonitorEvent>> ErrorList()
        {
            // Triggers on any detail whose code starts with the nested type name of
            // MonitorEvent.Terminal.Offline, written with '+'. The rule is met only if one such
            // detail has offline set. For example, a detail with offline false triggers the rule
            // without meeting it, so RuleProcessor runs ifTriggered.
            var offline = new Rule<MonitorEvent>()
            {
                Trigger = (e) => e.details.Any(
                              (d) => d.code.StartsWith("TORMEVEL.Contracts.Monitors.MonitorEvent+Terminal+Offline")),
                Condition = (e) => e.details.Where((d) => d.code.StartsWith("TORMEVEL.Contracts.Monitors.MonitorEvent+Terminal+Offline"))
                                   .Any(
                                       (d) => ((MonitorEvent.Terminal.Offline) d).offline)
            };

            // Same pattern for MonitorEvent.Terminal.FatalError and its fatalError flag.
            var fatalError = new Rule<MonitorEvent>()
            {
                Trigger = (e) => e.details.Any(
                              (d) => d.code.StartsWith("TORMEVEL.Contracts.Monitors.MonitorEvent+Terminal+FatalError")),
                Condition = (e) => e.details.Where((d) => d.code.StartsWith("TORMEVEL.Contracts.Monitors.MonitorEvent+Terminal+FatalError"))
                                   .Any(
                                       (d) => ((MonitorEvent.Terminal.FatalError) d).fatalError)
            };

            return new List<Rule<MonitorEvent>> {offline, fatalError};
        }
    }
}
