// Stand-in for Microsoft.ApplicationInsights.Log4NetAppender.ApplicationInsightsAppender: a log4net appender that
// hands each logging event to an Application Insights TelemetryClient (the served Microsoft.ApplicationInsights) as
// a trace, or as an exception when the event carries one. Without an InstrumentationKey it drops the events.
using log4net.Appender;
using log4net.Core;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;

namespace Microsoft.ApplicationInsights.Log4NetAppender
{
    public class ApplicationInsightsAppender : AppenderSkeleton
    {
        private TelemetryClient _telemetryClient;

        public string InstrumentationKey { get; set; }

        public override void ActivateOptions()
        {
            base.ActivateOptions();
            _telemetryClient = string.IsNullOrEmpty(InstrumentationKey)
                ? null
                : new TelemetryClient(new TelemetryConfiguration(InstrumentationKey));
        }

        protected override void Append(LoggingEvent loggingEvent)
        {
            if (_telemetryClient == null)
            {
                return;
            }

            // Fatal and other levels above Error map to Error here, whereas the library's appender
            // reports them as Critical.
            var severity = loggingEvent.Level >= Level.Error ? SeverityLevel.Error
                : loggingEvent.Level >= Level.Warn ? SeverityLevel.Warning
                : loggingEvent.Level >= Level.Info ? SeverityLevel.Information
                : SeverityLevel.Verbose;
            if (loggingEvent.ExceptionObject != null)
            {
                var exception = new ExceptionTelemetry(loggingEvent.ExceptionObject) { SeverityLevel = severity };
                exception.Properties["Message"] = loggingEvent.RenderedMessage;
                exception.Properties["LoggerName"] = loggingEvent.LoggerName;
                _telemetryClient.TrackException(exception);
            }
            else
            {
                var trace = new TraceTelemetry(Layout == null ? loggingEvent.RenderedMessage : RenderLoggingEvent(loggingEvent), severity);
                trace.Properties["LoggerName"] = loggingEvent.LoggerName;
                _telemetryClient.TrackTrace(trace);
            }
        }

        protected override void OnClose()
        {
            _telemetryClient?.Flush();
            base.OnClose();
        }
    }
}
