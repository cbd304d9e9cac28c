/*
 * Drops failed dependency telemetry that reports a 404 for Http, Azure queue or Azure blob calls
 * whose name contains /azure-webjobs-host, and passes every other item to the next processor.
 * Process asks FilterOut, then either returns early so the item is never sent, or forwards it.
 */
using System;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;

namespace ZALDAFEN.Services.Core.Tools.ApplicationInsights
{
    /// <summary>
    /// Removes internal web-job related errors from app-insights
    /// </summary>
    public class WebJobInternalErrorsFilter : ITelemetryProcessor
    {
        private ITelemetryProcessor Next { get; }

        public WebJobInternalErrorsFilter(ITelemetryProcessor next)
        {
            Next = next;
        }

        public void Process(ITelemetry item)
        {
            if (FilterOut(item))
                return;
            
            Next.Process(item);
        }

        private static bool FilterOut(ITelemetry item)
        {
            if (!(item is DependencyTelemetry telemetry))
                return false;
            
            // Success != true also holds when Success is null, so an unknown outcome with a 404
            // still qualifies.
            if (telemetry.Success != true && telemetry.ResultCode == "404")
            {
                if (
                    "Http".Equals(telemetry.Type, StringComparison.InvariantCultureIgnoreCase) ||
                    "Azure queue".Equals(telemetry.Type, StringComparison.InvariantCultureIgnoreCase) ||
                    "Azure blob".Equals(telemetry.Type, StringComparison.InvariantCultureIgnoreCase)
                )
                {
                    // A null Name becomes -1 through ??, so such items are kept.
                    return (telemetry.Name?.IndexOf("/azure-webjobs-host", StringComparison.InvariantCultureIgnoreCase) ?? -1) >= 0;
                }
            }

            return false;
        }
    }
}
