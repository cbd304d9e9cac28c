/*
 * Checks that WebJobInternalErrorsFilter passes the telemetry it keeps to the next processor. The
 * first three dependencies sent must be dropped, and every item in kept must reach the collector
 * in order.
 */
using System.Collections.Generic;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Xunit;
using ZALDAFEN.Services.Core.Tools.ApplicationInsights;

namespace Kiosk.Tests
{
    public class WebJobInternalErrorsFilterTests
    {
        /// <summary>
        /// Acts as the next processor in the chain and records each item the filter passes on.
        /// </summary>
        private class Collector : ITelemetryProcessor
        {
            public readonly List<ITelemetry> Items = new List<ITelemetry>();
            public void Process(ITelemetry item) => Items.Add(item);
        }

        private static DependencyTelemetry Dependency(string type, string name, string resultCode, bool? success) =>
            new DependencyTelemetry { Type = type, Name = name, ResultCode = resultCode, Success = success };

        [Fact]
        public void Failed_404_lookups_of_the_web_job_host_are_dropped_and_everything_else_passes()
        {
            var next = new Collector();
            var filter = new WebJobInternalErrorsFilter(next);
            // Each kept item differs from the dropped ones in one way: success is true, another
            // path, code 500, type SQL, no name, or a request instead of a dependency.
            var kept = new ITelemetry[]
            {
                Dependency("Http", "GET /azure-webjobs-host/x", "404", true),
                Dependency("Http", "GET /orders", "404", false),
                Dependency("Http", "GET /azure-webjobs-host/x", "500", false),
                Dependency("SQL", "/azure-webjobs-host", "404", false),
                Dependency("Http", null, "404", false),
                new RequestTelemetry { Name = "/azure-webjobs-host", ResponseCode = "404", Success = false }
            };

            // The dropped items show that type and name match regardless of case, and that a
            // Success of null counts like false.
            filter.Process(Dependency("http", "GET /azure-webjobs-host/x", "404", false));
            filter.Process(Dependency("Azure blob", "HEAD /Azure-WebJobs-Host/lock", "404", null));
            filter.Process(Dependency("Azure queue", "/azure-webjobs-host-queue", "404", false));
            foreach (var item in kept)
                filter.Process(item);

            Assert.Equal(kept, next.Items);
        }
    }
}
