using TORMEVEL.Contracts.Monitors;
using System.Collections.Generic;
using System.Linq;

namespace TORMEVEL.OpenCloseRules
{
    /// <summary>
    /// Payment-terminal state rule. It triggers on RenvidexState details and faults only when the state
    /// is "stopped".
    /// </summary>
    public class RenvidexErrors
    {
        public static List<Rule<MonitorEvent>> ErrorList()
        {
            var RenvidexState = new Rule<MonitorEvent>
            {
                Trigger = e => e.details.Any(
                    d => d.code == "TORMEVEL.Contracts.Monitors." + nameof(MonitorEvent) + "+" + nameof(MonitorEvent.RenvidexState)),        // Trigger is RenvidexState events
                Condition = e => e.details.Where(
                    d => d.code == "TORMEVEL.Contracts.Monitors." + nameof(MonitorEvent) + "+" + nameof(MonitorEvent.RenvidexState))
                .Any(d => ((MonitorEvent.RenvidexState)d).renvidexState.ToLowerInvariant() == "stopped")      // and renvidexState = stopped
            };

            // All rules to open/close monitor
            return new List<Rule<MonitorEvent>>
            {
                RenvidexState
            };
        }
    }
}
