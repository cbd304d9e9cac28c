/*
 * Builds the one connection rule: Trigger selects events with a Connection.Status detail, and
 * Condition holds when any such detail reports a status other than "connected".
 */
using TORMEVEL.Contracts.Monitors;
using System.Collections.Generic;
using System.Linq;

namespace TORMEVEL.OpenCloseRules
{
    public class ConnectionErrors
    {
        public static List<Rule<MonitorEvent>> ErrorList()
        {
            // Case is lowered first, so "Connected" passes and "Disconnected" counts. status must
            // not be null, since ToLowerInvariant is called on it.
            var Status = new Rule<MonitorEvent>
            {
                Trigger = e => e.details.Any(
                    d => d.code.StartsWith("TORMEVEL.Contracts.Monitors." + nameof(MonitorEvent) + "+" + nameof(MonitorEvent.Connection) + "+" + nameof(MonitorEvent.Connection.Status))),
                Condition = e => e.details.Where(
                    d => d.code.StartsWith("TORMEVEL.Contracts.Monitors." + nameof(MonitorEvent) + "+" + nameof(MonitorEvent.Connection) + "+" + nameof(MonitorEvent.Connection.Status)))
                .Any(d => ((MonitorEvent.Connection.Status)d).status.ToLowerInvariant() != "connected")
            };

            // All rules to open/close monitor
            return new List<Rule<MonitorEvent>>
            {
                Status
            };
        }
    }
}
