using TORMEVEL.Integrations.RENVIDEX.wsAdminWeb;
using log4net;
using System;
using System.ServiceModel;

namespace TORMEVEL.Integrations.RENVIDEX
{
    /// <summary>
    /// Runs at start-up: it opens the admin web service client, passes the telemetry logging
    /// settings and closes the client again, all inside the constructor.
    /// </summary>
    public class RenvidexInitialize
    {
        private KioskAdminWsClient _wsAdminClient;
        /// <summary>
        /// Used when the configured timeout is zero.
        /// </summary>
        private TimeSpan _defaultTimeout = new TimeSpan(0, 2, 10); // 2m 10s
        private static readonly ILog Log = LogManager.GetLogger(typeof(RenvidexInitialize));

        public RenvidexInitialize(
            RenvidexWSClientConfiguration clientConfiguration,
            string instrumentationKey, string logLevel, string deviceId)
        {
            try
            {
                _wsAdminClient = CreateKioskAdminWsClient(clientConfiguration.ServerAddress, clientConfiguration.ServerPort, clientConfiguration.Timeout);
                Log.Info("RENVIDEX Connected to WS at: " + _wsAdminClient.Endpoint.Address.ToString());
            }
            catch (Exception ex)
            {
                Log.Error("RENVIDEX Failed to create WS client for " + clientConfiguration.ServerAddress + ":" + clientConfiguration.ServerPort, ex);
                // Failing to reach the print service is fatal to construction, while failing to
                // set the logging parameters below is only logged.
                throw;
            }
            if (SetApplicationInsightsLoggingParameters(instrumentationKey, logLevel, deviceId))
            {
                Log.Info("RENVIDEX SetApplicationInsightsLoggingParameters() succeeded.");
            }

            // The client is closed in every case; if the logging call failed and left the channel
            // faulted, Close can throw here.
            _wsAdminClient.Close();
        }

        /// <summary>
        /// Calls SetApplicationInsightsLoggingParameters() exposed by RenvidexWebService
        /// </summary>
        /// <example>
        /// instrumentationKey: "<AppInsightsInstrumentationKey />"
        /// logLevel: "Error" / "Warning" / "Info" / "Debug"
        /// deviceId: "K1040-0001" / "N87-01-01"
        /// </example>
        /// <param name="instrumentationKey">Application Insights Instrumentation Key</param>
        /// <param name="logLevel">Log Level - can be 'Error', 'Warning', 'Info', or 'Debug'</param>
        /// <param name="deviceId">Unique device id which identifies this kiosk in EventLog and Telemetry data</param>
        /// <remarks>
        /// At this time, we're only throwing exceptions for parameters which we don't control. deviceId is generated so
        /// we only need told that it could not be set if the Web Service does not support this operation
        /// </remarks>
        private bool SetApplicationInsightsLoggingParameters(string instrumentationKey, string logLevel, string deviceId)
        {
            // The instrumentation key is masked in the log, and an empty key is logged as empty so
            // a missing key can be told apart from a set one.
            Log.InfoFormat("RENVIDEX SetApplicationInsightsLoggingParameters " +
                            "instrumentationKey=\"{0}\" " +
                            "logLevel=\"{1}\" " +
                            "deviceId=\"{2}\"",
                            string.IsNullOrEmpty(instrumentationKey) ? string.Empty : "***", logLevel, deviceId);
            try
            {
                _wsAdminClient.SetApplicationInsightsLoggingParameters(
                    instrumentationKey, logLevel, deviceId);
                return true;
            }
            catch (FaultException)
            {
                Log.Error("SetApplicationInsightsLoggingParameters() failed or is not supported in current version of RENVIDEX.");
            }
            catch (Exception)
            {
                Log.Error("SetApplicationInsightsLoggingParameters() failed or is not supported in current version of RENVIDEX.");
            }
            // Every failure, including an operation the service does not support, ends here as
            // false so that start-up carries on.
            return false; // return false if we catch any exception and not throw it
        }

        /// <summary>
        /// Creates a wsAdmin web service client for the given server and port
        /// </summary>
        private KioskAdminWsClient CreateKioskAdminWsClient(string serverAddress, int serverPort, TimeSpan timeout)
        {
            BasicHttpBinding binding = new BasicHttpBinding();
            EndpointAddress endpoint = new EndpointAddress(String.Format("http://{0}:{1}/KioskWebService/AdminWeb/", serverAddress, serverPort));
            KioskAdminWsClient client = new KioskAdminWsClient(binding, endpoint);

            // A zero timeout means not configured and falls back to 2 minutes 10 seconds.
            if (timeout.Equals(new TimeSpan(0, 0, 0)))
            {
                timeout = _defaultTimeout;
            }
            client.Open();
            // The operation timeout is set on the opened channel and applies to each later service
            // call.
            client.InnerChannel.OperationTimeout = timeout;

            return client;
        }
    }
}
