/*
 * Builds the two fault rules for the box switch, one for the lock state and one for the switch
 * state. Each Trigger picks out events with a detail whose code starts with the full nested type
 * name, built with nameof and '+' separators. Each Condition casts those details and holds when
 * any of them reports a state other than the normal one.
 */
using TORMEVEL.Contracts.Monitors;
using System.Collections.Generic;
using System.Linq;

namespace TORMEVEL.OpenCloseRules
{
    public class BoxErrors
    {
        public static List<Rule<MonitorEvent>> ErrorList()
        {
            // Any lockState other than "unlocked" counts, compared case-insensitively, so "Locked"
            // lowers to "locked" and makes Condition true. Condition is false when the event has
            // no matching detail.
            var LockState = new Rule<MonitorEvent>
            {
                Trigger = e => e.details.Any(
                    d => d.code.StartsWith("TORMEVEL.Contracts.Monitors." + nameof(MonitorEvent) + "+" + nameof(MonitorEvent.BoxSwitch) + "+" + nameof(MonitorEvent.BoxSwitch.LockState))),    //Trigger is boxswitch events
                Condition = e => e.details.Where(
                    d => d.code.StartsWith("TORMEVEL.Contracts.Monitors." + nameof(MonitorEvent) + "+" + nameof(MonitorEvent.BoxSwitch) + "+" + nameof(MonitorEvent.BoxSwitch.LockState)))
                .Any(d => ((MonitorEvent.BoxSwitch.LockState)d).lockState.ToLowerInvariant() != "unlocked")      //and boxlock = lock
            };

            // Any switchState other than "closed" counts, with the same case handling, so "Open"
            // makes Condition true.
            var SwitchState = new Rule<MonitorEvent>
            {
                Trigger = e => e.details.Any(
                    d => d.code.StartsWith("TORMEVEL.Contracts.Monitors." + nameof(MonitorEvent) + "+" + nameof(MonitorEvent.BoxSwitch) + "+" + nameof(MonitorEvent.BoxSwitch.SwitchState))),    //Trigger is boxswitch events
                Condition = e => e.details.Where(
                    d => d.code.StartsWith("TORMEVEL.Contracts.Monitors." + nameof(MonitorEvent) + "+" + nameof(MonitorEvent.BoxSwitch) + "+" + nameof(MonitorEvent.BoxSwitch.SwitchState)))
                .Any(d => ((MonitorEvent.BoxSwitch.SwitchState)d).switchState.ToLowerInvariant() != "closed")      //and boxswitch = opened
            };

            // All rules to open/close monitor
            return new List<Rule<MonitorEvent>>
            {
                LockState,
                SwitchState
            };
        }
    }
}
