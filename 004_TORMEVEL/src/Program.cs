/*
 * Hosts a kiosk back end that runs either as a Windows service or as an interactive console, takes
 * its configuration from desired properties on an IoT hub connector, and serves a local HTTPS and
 * WebSocket endpoint on port 1337. Start drives the whole sequence: telemetry and logging setup,
 * then SetupServices, then the certificate and HttpServer. SetupServices loads settings, the
 * scanner, the order handler, payment methods, monitors and method-call handlers. Monitor events
 * flow from the device monitor through ProcessOpenCloseRules, which flips health flags on the
 * shared KioskState singleton and sends an open or close message when ShouldBeOpen changes. All
 * shared state lives in static fields, so SetupServices must finish before HttpRequest or the
 * monitors read the settings fields.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using TORMEVEL.Contracts;
using TORMEVEL.Contracts.Messages;
using TORMEVEL.Contracts.Monitors;
using TORMEVEL.Integrations.Adyen;
using TORMEVEL.Integrations.RENVIDEX;
using TORMEVEL.Integrations.Nets;
using TORMEVEL.Integrations.Planet;
using TORMEVEL.Integrations.Scanner;
using TORMEVEL.Integrations.Scanner.Interfaces;
using TORMEVEL.Integrations.WestPay;
using TORMEVEL.IoTHub;
using TORMEVEL.IoTHub.DotnetConnector;
using TORMEVEL.JsBridgeConnector;
using TORMEVEL.KioskGuiConnector;
using TORMEVEL.Monitor;
using TORMEVEL.Monitors;
using TORMEVEL.OpenCloseRules;
using TORMEVEL.OrderHandlers;
using TORMEVEL.PaymentHandlers.ChipDNA;
using TORMEVEL.Services;
using TORMEVEL.TransactionConnector;
using log4net;
using log4net.Filter;
using log4net.Repository.Hierarchy;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.Log4NetAppender;
using Newtonsoft.Json;
using Net = WebSocketSharp.Net;
using WebSocketSharp.Server;

namespace TORMEVEL
{
    public static class Program
    {
        /// <summary>
        /// Created in Start. Both Stop and the ProcessExit handler stop it and set it to null, so
        /// each checks for null first.
        /// </summary>
        private static WebSocketSharp.Server.HttpServer wssv;
        private static readonly ILog Log = LogManager.GetLogger(typeof(Program));

        /// <summary>
        /// Shared by every /transaction WebSocket session and also handed to the payment handlers
        /// built in HttpRequest and GetMethodCallHandlers, so those handlers can reach the clients
        /// that are currently connected.
        /// </summary>
        private static readonly TransactionSocketConnector
            _transactionSocketConnector = new TransactionSocketConnector();

        private static ChipDnaServerServiceManager _chipDnaServerServiceManager;

        /// <summary>
        /// Assigned in SetupServices when a fake handler is configured, or by UpdateOrderHandler,
        /// which only creates one while this field is null. Every TransactionRequestHandler is
        /// built with whatever value it holds at that moment.
        /// </summary>
        private static TORMEVEL.OrderHandlers.IOrderHandler _orderHandler;

        /// <summary>
        /// Lock target for updatePaymentMethods. After a rebuild it holds one entry, or none if the
        /// pinpad name is unknown and the rebuild throws after clearing. /transaction/properties
        /// and the payment handlers read this same instance.
        /// </summary>
        private static readonly List<paymentMethod> _paymentMethods = new List<paymentMethod>();

        /// <summary>
        /// The transaction currently running in /transaction/do. It is set before HandleRequest and
        /// reset to null afterwards, so /transaction/abort can only find it while a transaction is
        /// in progress.
        /// </summary>
        private static TransactionRequestHandler _currentTransactionRequestHandler;
        /// <summary>
        /// Guards CreateNewTransactionRequestHandler so that aborting the current handler and
        /// building its replacement happen as one step.
        /// </summary>
        private static readonly object _currentTransactionRequestHandlerCreationLockObject = new object();
        /// <summary>
        /// A single telemetry client used for open and close events and instrumentation-key change
        /// events. It is also flushed on exit, on stop and on unhandled errors.
        /// </summary>
        private static readonly TelemetryClient _telemetryClient = new TelemetryClient();
        private static KioskLogger _kioskLogger;

        internal static KioskGuiConnector.GuiConnector GuiConnector;
        private static readonly JsBridgeSocketConnector _jsBridgeSocketConnector = new JsBridgeSocketConnector();

        /// <summary>
        /// Monitors collected by StartMonitoring and passed to DeviceMonitor and to each
        /// TransactionRequestHandler. StartMonitoring replaces it with a new list on each call.
        /// </summary>
        private static List<Monitor.IMonitor> _monitorList;
        /// <summary>
        /// Either the DeviceMonitor wrapping _monitorList or, when fake monitoring left that list
        /// empty, the fake Renvidex monitor itself. Stop and the subscription code both check it
        /// for null.
        /// </summary>
        private static Monitor.IMonitor _deviceMonitor;
        /// <summary>
        /// Subscription that routes device monitor events into the open/close rules.
        /// StartMonitoring disposes the previous one before creating a new one.
        /// </summary>
        private static IDisposable _deviceMonitorSubscription;


        public static IIoTHubConnector IoTHubConnector { get; private set; }

        /// <summary>
        /// The settings fields stay null until SetupServices fills them. The pinpad-, printer- and
        /// detector-specific ones are only fetched when the matching identifier is configured, so
        /// any code that reads them must tolerate null.
        /// </summary>
        private static DesiredKioskSettings _desiredKioskSettings = null;
        private static DesiredRenvidexSettings _desiredRenvidexSettings = null;
        private static ChipDnaSettings _chipDnaSettings = null;
        private static DesiredAdyenSettings _adyenSettings = null;
        private static DesiredPlanetSettings _planetSettings = null;

        internal static DesiredWindowsPrintSpoolerSettings _windowsPrintSpoolerSettings = null;

        private static DesiredBoxSwitchSettings _boxSwitchSettings = null;
        private static DesiredWestPaySettings _WestPaySettings = null;
        private static DesiredNetsSettings _NetsSettings = null;
        /// <summary>
        /// Most comparisons against these identifiers use Equals or switch, which are
        /// case-sensitive, so the configured names must match this casing exactly.
        /// </summary>
        private const string DisabledIdentifier = "Disabled";
        private const string RenvidexIdentifier = "RENVIDEX";
        private const string ChipDnaIdentifier = "ChipDNA";
        private const string FakeIdentifier = "Fake";
        private const string AdyenIdentifier = "Adyen";
        private const string PlanetIdentifier = "Planet";
        private const string WestPayIdentifier = "WestPay";
        private const string NetsIdentifier = "Nets";
        private const string BoxSwitchIdentifier = "BoxSwitch";

        private const string WindowsPrintSpoolerIdentifier = "WindowsPrintSpooler";

        /// <summary>
        /// Several printer model names joined into one string with no separator. StartMonitoring
        /// tests a printer name against it with a case-insensitive Contains. Any name that appears
        /// anywhere inside it therefore counts as a spooler printer, including a fragment that
        /// spans two models or an empty name.
        /// </summary>
        internal const string AllWindowsSpoolerPrintersIdentifier =
            "SNBC Printer S80SNBC Printer R180IIEpson TM-T88IVSANEI SK1SANEI SK1-311STAR SK1STAR SK1-311Star TSP700IICustom VKP80III";

        /// <summary>
        /// Set only by Service.OnStart. RequestRestartOfComputer reboots the machine only when this
        /// is true.
        /// </summary>
        public static bool IsRunningAsService { get; set; } = false;

        /// <summary>
        /// Created only when the kiosk settings name a scanner. Its scanned codes are pushed to the
        /// jsbridge sockets.
        /// </summary>
        private static IScanner _scanner;

        /// <summary>
        /// Windows service wrapper used when Main finds it is not running interactively. The
        /// service shares all static state with the console path.
        /// </summary>
        public class Service : ServiceBase
        {
            public Service()
            {
                ServiceName = Program.ServiceName;
            }

            protected override void OnStart(string[] args)
            {
                Program.IsRunningAsService = true;
                // OnStart blocks until Start finishes, including every awaited IoT hub call and
                // the server start. An exception from Start surfaces here through Wait as an
                // AggregateException.
                Start(args).Wait();
            }

            protected override void OnStop()
            {
                Program.Stop();
            }
        }

        /// <summary>
        /// Picks the host. A non-interactive process with redirected input runs under the service
        /// control manager; otherwise a console loop lets a developer toggle health flags from the
        /// keyboard. In the console path Start is run again after each R press, and Q ends the loop
        /// after Stop.
        /// </summary>
        static void Main(string[] args)
        {
            if (!Environment.UserInteractive && Console.IsInputRedirected)
            {
                // running as service
                using (var service = new Service())
                    ServiceBase.Run(service);
            }
            else
            {
                // running as console app
                ConsoleKeyInfo keyInfo;
                do
                {
                    // A faulted Start only flushes telemetry here. The continuation does not
                    // rethrow, so Wait succeeds and the key menu still appears even when startup
                    // failed.
                    Start(args).ContinueWith((t) =>
                    {
                        if (t.IsFaulted)
                        {
                            _telemetryClient.Flush();
                        }
                    }).Wait();
                    Log.Info("Press [T] to toggle TerminalOk.");
                    Log.Info("Press [K] to toggle KioskPrinterOk.");
                    Log.Info("Press [R] to toggle RestaurantPrinterOk.");
                    Log.Info("Press [B] to toggle BoxOk.");
                    Log.Info("Press [C] to toggle ConnectionOk.");
                    Log.Info("");
                    Log.Info("Press [Q] to quit. [R] to restart.");
                    // Each key press toggles at most one KioskState flag and recomputes
                    // ShouldBeOpen. R is both the RestaurantPrinterOk toggle and the restart key:
                    // it flips the flag, then ends this loop, so the outer loop calls Stop and
                    // starts everything again.
                    do
                    {
                        keyInfo = Console.ReadKey();
                        // Snapshot taken before the toggle so that a change in ShouldBeOpen can be
                        // detected afterwards, in the same way as ProcessOpenCloseRules.
                        var oldStatus = KioskState.Instance.ShouldBeOpen;
                        switch (keyInfo.Key)
                        {
                            case ConsoleKey.T:
                                Log.Info($"TerminalOK set to {!KioskState.Instance.TerminalOk}.");
                                KioskState.Instance.TerminalOk = !KioskState.Instance.TerminalOk;
                                break;
                            case ConsoleKey.K:
                                Log.Info($"KioskPrinterOk set to {!KioskState.Instance.KioskPrinterOk}.");
                                KioskState.Instance.KioskPrinterOk = !KioskState.Instance.KioskPrinterOk;
                                break;
                            case ConsoleKey.R:
                                Log.Info($"RestaurantPrinterOk set to {!KioskState.Instance.RestaurantPrinterOk}.");
                                KioskState.Instance.RestaurantPrinterOk = !KioskState.Instance.RestaurantPrinterOk;
                                break;
                            case ConsoleKey.B:
                                Log.Info($"BoxOk set to {!KioskState.Instance.BoxOk}.");
                                KioskState.Instance.BoxOk = !KioskState.Instance.BoxOk;
                                break;
                            case ConsoleKey.C:
                                Log.Info($"ConnectionOk set to {!KioskState.Instance.ConnectionOk}.");
                                KioskState.Instance.ConnectionOk = !KioskState.Instance.ConnectionOk;
                                break;
                        }

                        var newStatus = KioskState.Instance.ShouldBeOpen;
                        Log.Debug("\n" +
                                  "****************************************\n" +
                                  "Kiosk status: \n\n" +
                                  $"RenvidexOk:               {KioskState.Instance.RenvidexOk}\n" +
                                  $"TerminalOk:          {KioskState.Instance.TerminalOk}\n" +
                                  $"BoxOk:               {KioskState.Instance.BoxOk}\n" +
                                  $"KioskPrinterOk:      {KioskState.Instance.KioskPrinterOk}\n" +
                                  $"RestaurantPrinterOk: {KioskState.Instance.RestaurantPrinterOk}\n" +
                                  $"ConnectionOk:        {KioskState.Instance.ConnectionOk}\n\n" +
                                  $"ShouldBeOpen:        {newStatus}\n\n" +
                                  $"Purchase ongoing: {GuiConnector.PurchaseIsOngoing} ShouldBeOpen changed:{!(newStatus == oldStatus)}\n" +
                                  $"****************************************\n"
                        );

                        Thread.Sleep(3000); // Wait for StatusReportMethod to finish sending...
                        // Pushes the toggled flags to the hub after the pause, even when
                        // ShouldBeOpen did not change.
                        KioskState.Instance.ReportMonitorStatuses();

                        // Only a change of ShouldBeOpen triggers the open/close message. Toggling
                        // a flag that leaves ShouldBeOpen as it was only reports statuses.
                        if (newStatus != oldStatus)
                        {
                            TormevelMaintenance.SendMessageToOpenOrCloseKiosk(_telemetryClient, false);
                        }
                    } while (keyInfo.Key != ConsoleKey.Q && keyInfo.Key != ConsoleKey.R);

                    // Stop runs before the outer loop decides whether to restart, so a restart
                    // begins after the connector, monitor and server have been disposed.
                    Stop();
                    Thread.Sleep(4000); // Wait for StatusReportMethod to finish sending...
                } while (keyInfo.Key == ConsoleKey.R);
            }
        }

        /// <summary>
        /// Reads TORMEVEL.IoTHubConnectionType, ignoring case. A missing or blank value gives Amqp,
        /// as does "amqp". "MQTT" gives Mqtt and "http" gives Http. Any other text, such as "Tcp",
        /// falls back to Mqtt instead of failing. The result is used both to connect and to fill
        /// the reported device info.
        /// </summary>
        private static IotHubConnectionType IoTHubConnectionType()
        {
            var value = ConfigurationManager.AppSettings["TORMEVEL.IoTHubConnectionType"];
            if (string.IsNullOrWhiteSpace(value) || string.Equals(value, "Amqp", StringComparison.InvariantCultureIgnoreCase))
            {
                return IotHubConnectionType.Amqp;
            }
            else if (string.Equals(value, "Mqtt", StringComparison.InvariantCultureIgnoreCase))
            {
                return IotHubConnectionType.Mqtt;
            }
            else if (string.Equals(value, "Http", StringComparison.InvariantCultureIgnoreCase))
            {
                return IotHubConnectionType.Http;
            }
            else
            {
                return IotHubConnectionType.Mqtt;
            }
        }

        /// <summary>
        /// Folder of the running assembly. Start loads the certificate file from here, and
        /// SetupServices hands it to the close-kiosk file watcher.
        /// </summary>
        private static string TormevelDirectory
        {
            get
            {
                return Path.GetDirectoryName(typeof(Program).Assembly.Location);
            }
        }

        /// <summary>
        /// The connector is replaced by a fake only when the setting equals "FakeIoTHubConnector",
        /// ignoring case. Any other value connects using IoTHubConnectionString.
        /// </summary>
        public static bool ShouldFakeIoTHubConnector =>
            string.Equals(ConfigurationManager.AppSettings["TORMEVEL.IoTHubConnector"], "FakeIoTHubConnector",
                StringComparison.InvariantCultureIgnoreCase);

        /// <summary>
        /// Fixed port shared by the HTTPS server and the startup log line.
        /// </summary>
        public static int PortNumber => 1337;

        /// <summary>
        /// True for any TORMEVEL.OrderHandler value that starts with "Fake" in any case; the exact
        /// value then picks the fake class in SetupServices. The setting has to be present, because
        /// StartsWith is called on it directly.
        /// </summary>
        public static bool ShouldFakeOrderHandler =>
            ConfigurationManager.AppSettings["TORMEVEL.OrderHandler"]
                .StartsWith(FakeIdentifier, StringComparison.InvariantCultureIgnoreCase);

        /// <summary>
        /// Any non-blank TORMEVEL.FakeMonitors value enables fake monitoring. The value "OpenClose"
        /// also selects the alternating event stream in StartMonitoring.
        /// </summary>
        public static bool ShouldFakeMonitor =>
            !string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["TORMEVEL.FakeMonitors"]);

        /// <summary>
        /// A missing setting defaults to false through the string "False". bool.Parse accepts
        /// "true" or "false" in any case and throws FormatException for anything else, such as "1"
        /// or "yes".
        /// </summary>
        public static bool ShouldFakePayments =>
            bool.Parse(ConfigurationManager.AppSettings["TORMEVEL.FakePayments"] ?? false.ToString());

        /// <summary>
        /// Follows the same parsing rules as ShouldFakePayments. When true, SetupServices never
        /// fetches the Renvidex settings, so they stay null, and both InitRenvidex and the Renvidex
        /// monitor block do nothing.
        /// </summary>
        public static bool ShouldFakeRENVIDEX =>
            bool.Parse(ConfigurationManager.AppSettings["TORMEVEL.FakeRENVIDEX"] ?? false.ToString());

        public static string PinpadName =>
            ConfigurationManager.AppSettings["TORMEVEL.FakeSettings.PinpadName"];

        /// <summary>
        /// A printer counts as fake when its name is exactly "Fake" (case-sensitive) or empty. Fake
        /// and "Disabled" printers are left out of the printer rules in ProcessOpenCloseRules.
        /// These properties read _desiredKioskSettings, so they only give meaningful results after
        /// SetupServices has loaded it.
        /// </summary>
        public static bool PrinterNameIsFake =>
            _desiredKioskSettings.PrinterName.Equals(FakeIdentifier) ||
            string.IsNullOrEmpty(_desiredKioskSettings.PrinterName);

        public static bool KioskPrinterIsDisabled =>
            _desiredKioskSettings.PrinterName.Equals(DisabledIdentifier);

        public static bool RestaurantPrinterNameIsFake =>
            _desiredKioskSettings.RestaurantPrinterName.Equals(FakeIdentifier) ||
            string.IsNullOrEmpty(_desiredKioskSettings.RestaurantPrinterName);

        public static bool RestaurantPrinterIsDisabled =>
            _desiredKioskSettings.RestaurantPrinterName.Equals(DisabledIdentifier);

        /// <summary>
        /// Returns the first IPv4 address, in the order DNS lists them for this host name. A host
        /// with only IPv6 addresses makes it throw, and because Start calls it before
        /// SetupServices, that aborts startup.
        /// </summary>
        public static string GetLocalIpAddress()
        {
            var host = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName());
            foreach (var ip in host.AddressList)
            {
                if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    return ip.ToString();
                }
            }

            throw new Exception("No network adapters with an IPv4 address in the system!");
        }

        public const string ServiceName = "TORMEVELService";

        /// <summary>
        /// Sets the exit code to -1 so that a process ending without Stop reports failure; Stop
        /// resets it to 0. The HTTPS server is only created after SetupServices returns, so no HTTP
        /// or WebSocket client can reach a handler before the settings fields are filled. Any
        /// exception is logged and rethrown to the service or console caller.
        /// </summary>
        private static async Task Start(string[] args)
        {
            Environment.ExitCode = -1;

            try
            {
                // Runs before the IoT hub is contacted, so failures during connection can already
                // reach Application Insights using the key from the locally stored settings.
                InitializeApplicationInsights();

                // Log DeviceId to Application inszights if it exists in connection string
                var deviceIdFromConnectionString = getDeviceIdFromConnectionString(ConfigurationManager.AppSettings["IoTHubConnectionString"]);
                // The log4net DeviceId property is only set when the connection string contains a
                // DeviceId segment; otherwise none is set here.
                if (deviceIdFromConnectionString != null)
                {
                    log4net.GlobalContext.Properties["DeviceId"] = deviceIdFromConnectionString;
                }

                Log.Info("Starting TORMEVEL Service");

                var assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version;
                Log.Info("TORMEVEL Assembly Version: " + assemblyVersion?.ToString());

                // These reported device info fields are filled before SetupServices because
                // SetupServices sends this object as reported properties, and MonitorEventHandler
                // reads deviceIp and deviceName from it.
                KioskState.Instance.reportedDeviceInfo.tormevelVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                KioskState.Instance.reportedDeviceInfo.deviceIp = GetLocalIpAddress();
                KioskState.Instance.reportedDeviceInfo.deviceName = Environment.MachineName;
                KioskState.Instance.reportedDeviceInfo.iotHubConnectionType = IoTHubConnectionType().ToString();
                Log.Info($"Service running on IP-address: {KioskState.Instance.reportedDeviceInfo.deviceIp}:{PortNumber}");

                await SetupServices().ConfigureAwait(false);

                // The certificate file beside the assembly is added to the current user's
                // TrustedPeople store on every start and then served as the TLS certificate.
                X509Certificate2 certificate = new X509Certificate2(Path.Combine(TormevelDirectory, "localhost.pfx"), "");
                X509Store store = new X509Store(StoreName.TrustedPeople, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);
                store.Add(certificate);
                store.Close();

                // The second argument makes the server secure, so it answers HTTPS and WSS only,
                // limited to TLS 1.2 a few lines below.
                wssv = new HttpServer(PortNumber, true);
                // Registered once the server object exists, because the ProcessExit handler stops
                // wssv.
                AddLoggingOnUnexpectedErrors();
                wssv.SslConfiguration.ServerCertificate = certificate;
                wssv.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12;
                // Preflight OPTIONS requests get the CORS headers and nothing else. Real PUT, GET
                // and POST requests go through OnHttpRequest, which adds only Allow-Origin.
                wssv.OnOptions += (sender, e) =>
                {
                    e.Response.AddHeader("Access-Control-Allow-Origin", "*");
                    e.Response.AddHeader("Access-Control-Allow-Headers",
                        "x-channel, Content-Type, Pragma, cache-control, if-modified-since");
                    e.Response.AddHeader("Access-Control-Allow-Methods", "POST, GET, PUT, OPTIONS");
                };
                wssv.OnPut += OnHttpRequest;
                wssv.OnGet += OnHttpRequest;
                wssv.OnPost += OnHttpRequest;

                // File Paths
                wssv.AddWebSocketService<TransactionConnector.TransactionSocket>("/transaction",
                    () =>
                    {
                        // Each new /transaction connection is added to the shared connector when
                        // the server creates it and removed on its Close event, so the connector
                        // tracks the sockets that are currently open.
                        var socket = new TransactionConnector.TransactionSocket();
                        _transactionSocketConnector.AddSocket(socket);
                        socket.Close += (_, __) => { _transactionSocketConnector.RemoveSocket(socket); };
                        return socket;
                    });
                wssv.AddWebSocketService<KioskAppSocket>("/kiosk", () =>
                {
                    var newSocket = new KioskAppSocket();
                    // GuiConnector is created inside SetupServices, which finishes before this
                    // factory can run, so it is already set here.
                    GuiConnector.AddSocket(newSocket);
                    newSocket.Close += (_, __) => { GuiConnector.RemoveSocket(newSocket); };
                    return newSocket;
                });
                wssv.AddWebSocketService<JsBridgeSocket>("/jsbridge", () =>
                {
                    // The jsbridge connector also receives scanner codes through the subscription
                    // made in SetupServices.
                    var newSocket = new JsBridgeSocket();
                    _jsBridgeSocketConnector.AddSocket(newSocket);
                    newSocket.Close += (_, __) => { _jsBridgeSocketConnector.RemoveSocket(newSocket); };
                    return newSocket;
                });
                wssv.Start();
            }
            catch (Exception ex)
            {
                Log.Error("Exception occured while starting the TORMEVEL service", ex);
                throw;
            }
        }

        /// <summary>
        /// Splits the connection string on ';' and returns the text after the first '=' of the
        /// first segment that contains "DeviceId=". For example,
        /// "HostName=h;DeviceId=kiosk-7;SharedAccessKey=k" yields "kiosk-7". A value that itself
        /// contains '=' is cut at that point. Null or empty input returns null.
        /// </summary>
        private static string getDeviceIdFromConnectionString(string connectionString)
        {
            if (!string.IsNullOrEmpty(connectionString))
            {
                string[] subs = connectionString.Split(';');
                foreach (var item in subs)
                {
                    if (item.Contains("DeviceId="))
                    {
                        return item.Split('=')[1];
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Update instrumentation key using the local built settings first. This is so that errors that occur right when we start may be able to be sent to Application Insights
        /// </summary>
        private static void InitializeApplicationInsights()
        {
            // Uses settings saved to disk by an earlier run through
            // SettingsStorage.CheckAndSaveKioskSettings. When nothing has been stored yet, only a
            // message is logged.
            var settings = SettingsStorage.GetStoredKioskSettings();
            if (settings != null)
            {
                UpdateApplicationInsightsInstrumentationKey(settings.InstrumentationKey);
                UpdateLogLevel(settings.AppInsightsLogLevel);
            }
            else
            {
                Log.Info("Did not find stored kiosk settings from file");
            }
        }

        /// <summary>
        /// Order matters. The IoT hub connector must exist before any desired property is read.
        /// Kiosk settings must be loaded before the pinpad, printer and detector checks that decide
        /// which further settings to fetch. GuiConnector must exist before StartMonitoring passes
        /// it to monitors. A missing required value throws ConfigurationErrorsException, which
        /// Start logs and rethrows.
        /// </summary>
        private static async Task SetupServices()
        {
            if (ShouldFakeIoTHubConnector)
            {
                IoTHubConnector = new FakeIoTHubConnector();
            }
            else
            {
                await ConnectToIoTHub(ConfigurationManager.AppSettings["IoTHubConnectionString"]);
            }

            /* Get settings for Restaurant, ChipDNA etc. from Iot hubConnector when process starts*/
            Log.Info(
                "Getting DesiredKioskSettings, DesiredRenvidexSettings, ChipDnaSettings, AdyenSettings and SBNCSettings.");
            _desiredKioskSettings = await IoTHubConnector.GetDesiredProperties<DesiredKioskSettings>();
            Log.Debug("Saving settings to file");
            // The fetched settings are replaced by the value SettingsStorage returns, so
            // everything below works with that result rather than the raw desired properties.
            _desiredKioskSettings = SettingsStorage.CheckAndSaveKioskSettings(_desiredKioskSettings);

            /* Initiate scanner if needed */
            if (_desiredKioskSettings.Scanner != null && _desiredKioskSettings.Scanner.Name != null)
            {
                Log.Info("Scanner settings found. Trying to initiate scanner \"" + _desiredKioskSettings.Scanner.Name + "\".");
                // Only InvalidOperationException is tolerated, and it is logged as the scanner not
                // being found on the configured port. Any other failure during scanner setup
                // aborts startup.
                try
                {
                    _scanner = ScannerInitiator.Initiate(_desiredKioskSettings.Scanner);
                    _scanner.WhenReadEventOccurred.Subscribe(async (code) =>
                    {
                        await _jsBridgeSocketConnector.SendAsync(new ScannerCodeScannedMessage() { Code = code });
                    });
                }
                catch (InvalidOperationException e)
                {
                    Log.Info("Scanner \"" + _desiredKioskSettings.Scanner.Name + "\" was not found on port \"" + _desiredKioskSettings.Scanner.Port + "\" " + e);
                }
            }

            if (!ShouldFakeRENVIDEX)
                _desiredRenvidexSettings = await IoTHubConnector.GetDesiredProperties<DesiredRenvidexSettings>();

            // The _chipDnaSettings field is fetched whatever pinpad is configured, so it is filled
            // even for other terminals.
            _chipDnaSettings = await IoTHubConnector.GetDesiredProperties<ChipDnaSettings>();

            // Each pinpad-specific block runs only when PinpadName equals its identifier exactly.
            // The fields for the other pinpads stay null, and StartMonitoring and the payment
            // handlers receive those nulls.
            if (_desiredKioskSettings.PinpadName.Equals(AdyenIdentifier))
            {
                _adyenSettings = await IoTHubConnector.GetDesiredProperties<DesiredAdyenSettings>();
                if (string.IsNullOrEmpty(_adyenSettings.POIID))
                {
                    var errorMsg = "POIID is missing in AdyenSettings! Aborting startup.";
                    Log.Error(errorMsg);
                    throw new ConfigurationErrorsException(errorMsg);
                }
            }
			if (_desiredKioskSettings.PinpadName.Equals(WestPayIdentifier))
            {
                _WestPaySettings = await IoTHubConnector.GetDesiredProperties<DesiredWestPaySettings>();
                if (string.IsNullOrEmpty(_WestPaySettings.Tid))
                {
                    var errorMsg = "Tid is missing in WestPaySettings! Aborting startup.";
                    Log.Error(errorMsg);
                    throw new ConfigurationErrorsException(errorMsg);
                }
            }

            if (_desiredKioskSettings.PinpadName.Equals(NetsIdentifier))
            {
                _NetsSettings = await IoTHubConnector.GetDesiredProperties<DesiredNetsSettings>();
            }


            if (_desiredKioskSettings.PinpadName.Equals(PlanetIdentifier))
            {
                _planetSettings = await IoTHubConnector.GetDesiredProperties<DesiredPlanetSettings>();
                if (string.IsNullOrEmpty(_planetSettings.TerminalId))
                {
                    var errorMsg = "TerminalId is missing in PlanetSettings! Aborting startup.";
                    Log.Error(errorMsg);
                    throw new ConfigurationErrorsException(errorMsg);
                }

                if (string.IsNullOrEmpty(_planetSettings.RequesterLocationId))
                {
                    var errorMsg = "RequesterLocationId is missing in PlanetSettings! Aborting startup.";
                    Log.Error(errorMsg);
                    throw new ConfigurationErrorsException(errorMsg);
                }
                if (string.IsNullOrEmpty(_planetSettings.TerminalModel))
                {
                    var errorMsg = "TerminalModel is missing in PlanetSettings! Aborting startup.";
                    Log.Error(errorMsg);
                    throw new ConfigurationErrorsException(errorMsg);
                }

                // The model check is case-insensitive through ToLower, so "A35", "a35" and "P400"
                // pass, while "P-400" or "P400 " with a trailing space stops startup.
                if (!_planetSettings.TerminalModel.ToLower().Equals("a35") && !_planetSettings.TerminalModel.ToLower().Equals("p400"))
                {
                    var errorMsg = "TerminalModel is not set to a supported model. Supported models are: P400 or A35. Aborting startup.";
                    Log.Error(errorMsg);
                    throw new ConfigurationErrorsException(errorMsg);
                }

            }

            // Spooler settings are only fetched when PrinterName is exactly the spooler
            // identifier; then both the queue name and the encoding must be non-empty.
            if (_desiredKioskSettings.PrinterName.Equals(WindowsPrintSpoolerIdentifier))
            {
                _windowsPrintSpoolerSettings = await IoTHubConnector.GetDesiredProperties<DesiredWindowsPrintSpoolerSettings>();

                if (string.IsNullOrEmpty(_windowsPrintSpoolerSettings.PrinterQueueName) || string.IsNullOrEmpty(_windowsPrintSpoolerSettings.Encoding))
                {
                    var errorMsg = "PrinterName and/or Encoding is missing in DesiredWindowsPrintSpoolerSettings! Aborting startup.";
                    Log.Error(errorMsg);
                    throw new ConfigurationErrorsException(errorMsg);
                }
            }

            if (_desiredKioskSettings.IntrusionDetectorName.Equals(BoxSwitchIdentifier))
            {
                _boxSwitchSettings = await IoTHubConnector.GetDesiredProperties<DesiredBoxSwitchSettings>();
            }

            Log.Info("All settings retrieved successfully.");

            /* Validation of settings comes here */
            if (string.IsNullOrEmpty(_desiredKioskSettings.FOServicesUrl) ||
                string.IsNullOrEmpty(_desiredKioskSettings.FOServicesToken))
            {
                // These two values are required even when a fake order handler is configured,
                // because this check runs before the order handler is chosen.
                Log.Error("FOServicesUrl and/or FOServicesToken is missing in settings! Aborting startup.");
                throw new ConfigurationErrorsException("FOServicesUrl and/or FOServicesToken is missing in settings! Aborting startup.");
            }

            // Send the versionNumber to Application Insightsa
            var versionNumber = Assembly.GetExecutingAssembly().GetName().Version;
            Log.Debug($"Settings VersionNumber for application insights to {versionNumber}");
            log4net.GlobalContext.Properties["VersionNumber"] = versionNumber;

            // Second update of the telemetry key and log level, now from the hub's settings,
            // overriding the locally stored values applied in InitializeApplicationInsights.
            UpdateApplicationInsightsInstrumentationKey(_desiredKioskSettings.InstrumentationKey);
            UpdateLogLevel(_desiredKioskSettings.AppInsightsLogLevel);

            // Start websocket connector for RENVIDEX
            if (_desiredKioskSettings.PinpadName.Equals(RenvidexIdentifier) || _desiredKioskSettings.PrinterName.Equals(RenvidexIdentifier))
            {
                // Only a pinpad or printer set to the Renvidex identifier triggers this. An
                // intrusion detector set to it is handled only by StartMonitoring.
                InitRenvidex();
            }

            /* Start listening for updates to desired properties */
            var orderResponseDeviceMethodHandler = new MethodCallHandlers.OrderPlacementResponseDeviceMethodHandler(IoTHubConnector);

            // The listener tasks gathered here are awaited together at the end of this method, so
            // Start does not return until each of them completes.
            var tasksToAwait = new List<Task>
            {
                new TormevelUpdater(IoTHubConnector).StartListeningToDesiredVersionChanges(),
                orderResponseDeviceMethodHandler.StartListening()
            };

            // With a fake order handler, the exact setting value picks the class. An unrecognized
            // fake name only logs an error and leaves _orderHandler null.
            if (ShouldFakeOrderHandler)
            {
                switch (ConfigurationManager.AppSettings["TORMEVEL.OrderHandler"])
                {
                    case "FakeOrderHandler":
                        _orderHandler = new FakeOrderHandler();
                        break;
                    case "FakeFailedOrderHandler":
                        _orderHandler = new FakeFailedOrderHandler();
                        break;
                    default:
                        Log.Error($"No orderhandler with name {ConfigurationManager.AppSettings["TORMEVEL.OrderHandler"]} found!");
                        break;
                }
            }
            else
            {
                UpdateOrderHandler(_desiredKioskSettings.FOServicesUrl, _desiredKioskSettings.FOServicesToken, orderResponseDeviceMethodHandler);
            }

            /* Start listening for updates to desired properties */
            _kioskLogger = new KioskLogger();

            // This single event instance is reused every time GuiConnector invokes its callback,
            // and it goes through ProcessOpenCloseRules in the same way as a monitor event.
            var guiconnectorMonitorEvent = new MonitorEvent("GuiConnector", "TORMEVEL",
                new MonitorEvent.Heartbeat("PurchaseEnded"));
            GuiConnector = new GuiConnector(() =>
                ProcessOpenCloseRules(guiconnectorMonitorEvent));
            // On each change of the desired kiosk settings, the handler refreshes the telemetry
            // key and log level and tries to create an order handler; UpdateOrderHandler only
            // creates one when none exists. It then broadcasts the settings message from
            // KioskState to the GUI sockets, stores the new settings and rebuilds the payment
            // methods from them.
            tasksToAwait.Add(IoTHubConnector.OnDesiredPropertyChanged<DesiredKioskSettings>(async () =>
            {
                var settings = await IoTHubConnector.GetDesiredProperties<DesiredKioskSettings>();
                UpdateApplicationInsightsInstrumentationKey(settings.InstrumentationKey);
                UpdateLogLevel(settings.AppInsightsLogLevel);
                UpdateOrderHandler(settings.FOServicesUrl, settings.FOServicesToken,
                    orderResponseDeviceMethodHandler);
                await GuiConnector.BroadcastAsync(await KioskState.Instance.GetDesiredSettingsMessage(IoTHubConnector));
                _desiredKioskSettings = settings;
                lock (_paymentMethods) updatePaymentMethods(tasksToAwait);
            }));

            // Reports the status from the desired settings as the current status, with an empty
            // reason and the present UTC time. It then reports the device info collected in Start.
            var currentStatus = new ReportedCurrentStatus()
            {
                status = _desiredKioskSettings.Status,
                reason = "",
                time = DateTime.UtcNow
            };

            await IoTHubConnector.SetReportedProperties(currentStatus);
            await IoTHubConnector.SetReportedProperties(KioskState.Instance.reportedDeviceInfo);

            // The settings listener above runs this too, at once and on another thread, so each update is made whole.
            lock (_paymentMethods) updatePaymentMethods(tasksToAwait);

            // Monitoring starts before the method-call handlers are enumerated, so ResetMonitors
            // receives the _deviceMonitor that StartMonitoring has just set.
            await StartMonitoring(IoTHubConnector).ConfigureAwait(false);
            /* Start listening for method calls*/
            foreach (var handler in GetMethodCallHandlers(IoTHubConnector))
            {
                tasksToAwait.Add(handler.StartListening());
            }

            // Awaits every listener task collected above. The close-kiosk file watcher is only
            // enabled once all of them have finished.
            await Task.WhenAll(tasksToAwait.ToArray()).ConfigureAwait(false);
            await TormevelMaintenance.EnableFilesystemWatcherForCloseKioskEvent(TormevelDirectory);
        }

        /// <summary>
        /// Rebuilds the payment list from the current PinpadName. It leaves one entry whose three
        /// strings are the identifier, "Cardreader" and a detail level. An empty PinpadName is
        /// treated like Fake. An unknown name throws after the list has been cleared, leaving it
        /// empty. The caller must hold the lock on _paymentMethods.
        /// </summary>
        private static void updatePaymentMethods(List<Task> tasksToAwait)
        {
            _paymentMethods.Clear();
            if (!ShouldFakePayments)
            {
                switch (_desiredKioskSettings.PinpadName)
                {
                    case ChipDnaIdentifier:
                        _paymentMethods.Add(new paymentMethod(ChipDnaIdentifier, "Cardreader", "Detailed"));
                        // A new service manager with its own configuration listener is created on
                        // every rebuild for this pinpad, including rebuilds triggered by the
                        // settings listener.
                        _chipDnaServerServiceManager = new ChipDnaServerServiceManager(IoTHubConnector);
                        _chipDnaServerServiceManager.StartListeningForConfigurationChanges();
                        break;
                    case RenvidexIdentifier:
                        _paymentMethods.Add(new paymentMethod(RenvidexIdentifier, "Cardreader", "Basic"));
                        break;
                    case AdyenIdentifier:
                        _paymentMethods.Add(new paymentMethod(AdyenIdentifier, "Cardreader", "Basic"));
                        break;
                    case PlanetIdentifier:
                        _paymentMethods.Add(new paymentMethod(PlanetIdentifier, "Cardreader", "Basic"));
                        break;
                    case NetsIdentifier:
                        _paymentMethods.Add(new paymentMethod(NetsIdentifier, "Cardreader", "Basic"));
                        break;
                    case WestPayIdentifier:
                        _paymentMethods.Add(new paymentMethod(WestPayIdentifier, "Cardreader", "Basic"));
                        break;
                    case FakeIdentifier:
                    case "":
                        _paymentMethods.Add(new paymentMethod(FakeIdentifier, "Cardreader", "Basic"));
                        break;
                    default:
                        throw new Exception("Unknown PinpadName setting! PinpadName=" + _desiredKioskSettings.PinpadName);
                }
            }
            else
            {
                _paymentMethods.Add(new paymentMethod(FakeIdentifier, "Cardreader", "Basic"));
            }
        }

        /// <summary>
        /// Sets up the Renvidex client with a one-minute timeout, the current telemetry key and log
        /// level, and the device id. It does nothing when the Renvidex settings were never fetched,
        /// as happens with FakeRENVIDEX.
        /// </summary>
        private static void InitRenvidex()
        {
            if (_desiredRenvidexSettings != null)
            {
                new RenvidexInitialize(new RenvidexWSClientConfiguration()
                {
                    ServerAddress = _desiredRenvidexSettings.ServerAddress,
                    ServerPort = _desiredRenvidexSettings.ServerPort,
                    Timeout = new TimeSpan(0, 1, 0)
                }, _desiredKioskSettings.InstrumentationKey, _desiredKioskSettings.AppInsightsLogLevel,
                    IoTHubConnector.DeviceId);
            }
        }

        /// <summary>
        /// Builds _monitorList in stages: general monitors from MonitorsJson, one terminal monitor
        /// for the configured pinpad, spooler monitors for printers found in the spooler list, a
        /// box-switch monitor, and the Renvidex monitor family. When the list is non-empty, a
        /// DeviceMonitor using the telemetry interval wraps it and is started. Every event from the
        /// device monitor is then routed to the open/close rules and to MonitorEventHandler.
        /// </summary>
        private static async Task StartMonitoring(IIoTHubConnector iotHubConnector)
        {
            _monitorList = new List<Monitor.IMonitor>();

            var monitorsString = _desiredKioskSettings.MonitorsJson;

            if (monitorsString != null)
                try
                {
                    // A null MonitorsJson skips this block. Malformed JSON, or a monitor that
                    // cannot be created, is logged and rethrown, which aborts startup.
                    var monitors = JsonConvert.DeserializeObject<List<ChildMonitor>>(monitorsString);
                    Log.Info($"Found settings for {monitors.Count()} number of general monitors.");

                    foreach (ChildMonitor monitor in monitors)
                    {
                        // ClassName is a full type name whose namespace also serves as the
                        // assembly name. For example, "Lib.Monitors.DiskMonitor" loads type
                        // Lib.Monitors.DiskMonitor from assembly Lib.Monitors. A name without a
                        // dot makes LastIndexOf return -1, and Substring then throws.
                        var assemblyName = monitor.ClassName.Substring(0, monitor.ClassName.LastIndexOf('.'));
                        var typeName = monitor.ClassName;
                        // The monitor constructor must accept interval, name, IoT hub connector
                        // and GuiConnector in this order, because CreateInstance matches a
                        // constructor by these arguments.
                        var args = new object[] { monitor.Interval, monitor.Name, IoTHubConnector, GuiConnector};
                        var monitorInstance =
                            (Monitor.IMonitor)Activator.CreateInstance(assemblyName, typeName, true, BindingFlags.Default,
                                null, args,
                                null, null).Unwrap();
                        Log.Debug($"Adding child monitor {typeName}.");
                        _monitorList.Add(monitorInstance);
                    }
                }
                catch (Exception e)
                {
                    Log.Error("Could not deserialize general monitors from Settings.MonitorsJson.");
                    throw e;
                }

            // Add AdyenTerminalMonitor
            if (_desiredKioskSettings.PinpadName.Equals(AdyenIdentifier))
            {
                Log.Info($"PinpadName set to \"Adyen\". Using AdyenSettings.");
                if (_adyenSettings != null)
                {
                    var adyenMonitor = new AdyenTerminalMonitor(_adyenSettings, _desiredKioskSettings, "AdyenTerminalMonitor");
                    Log.Debug($"Adding child monitor AdyenTerminalMonitor.");
                    _monitorList.Add(adyenMonitor);
                }
                else
                {
                    Log.Error($"Could not find AdyenSettings! No monitor added for Adyen terminal");
                }
            }

            // Add PlanetTerminalMonitor
            if (_desiredKioskSettings.PinpadName.Equals(PlanetIdentifier))
            {
                Log.Info($"PinpadName set to \"Planet\". Using PlanetSettings.");
                if (_planetSettings != null)
                {
                    var planetMonitor = new PlanetTerminalMonitor(_planetSettings, _desiredKioskSettings, "PlanetTerminalMonitor");
                    Log.Debug($"Adding child monitor PlanetTerminalMonitor.");
                    _monitorList.Add(planetMonitor);
                }
                else
                {
                    Log.Error($"Could not find PlanetSettings! No monitor added for Planet terminal");
                }
            }

            // Add WestPaylTerminalMonitor
            if (_desiredKioskSettings.PinpadName.Equals(WestPayIdentifier))
            {
                Log.Info($"PinpadName set to \"WestPay\". Using WestPaySettings.");
                if (_WestPaySettings != null)
                {
                    var westpayMonitor = new WestPayTerminalMonitor(_WestPaySettings, _desiredKioskSettings, "WestPayTerminalMonitor");
                    Log.Debug($"Adding child monitor WestPayTerminalMonitor.");

                    _monitorList.Add(westpayMonitor);
                }
                else
                {
                    Log.Error($"Could not find WestPaySettings! No monitor added for WestPay terminal");
                }
            }
            // Add NetsTerminalMonitor
            if (_desiredKioskSettings.PinpadName.Equals(NetsIdentifier))
            {
                Log.Info($"PinpadName set to \"Nets\". Using NetsSettings.");
                if (_NetsSettings != null)
                {
                    var NetsMonitor = new NetsTerminalMonitor(_NetsSettings, _desiredKioskSettings, "NetsTerminalMonitor");
                    Log.Debug($"Adding child monitor NetsTerminalMonitor.");
                    _monitorList.Add(NetsMonitor);
                }
                else
                {
                    Log.Error($"Could not find NetsSettings! No monitor added for Nets terminal");
                }
            }

            // Add WindowsPrintSpoolerMonitor for KioskPrinterName
            if (_desiredKioskSettings.PrinterName != null)
            {
                // A disabled kiosk printer is only logged here. Whether a spooler monitor is added
                // still depends on the name match below.
                if (KioskPrinterIsDisabled)
                {
                    Log.Info($"Kiosk printer disabled.");
                }

                // A case-insensitive substring test against the joined model list. A monitor is
                // added only when the matching printer settings block also exists.
                if (AllWindowsSpoolerPrintersIdentifier.ToLower().Contains(_desiredKioskSettings.PrinterName.ToLower()))
                {
                    Log.Info($"PrinterName set to \"{_desiredKioskSettings.PrinterName}\". Using KioskPrinterSettings.");
                    if (_desiredKioskSettings.KioskPrinterSettings != null)
                    {
                        var WindowsPrintSpoolerKioskPrinterMonitor = new WindowsPrintSpoolerMonitor(_desiredKioskSettings.KioskPrinterSettings,"WindowsPrintSpoolerMonitor-KioskPrinter","KioskPrinter");
                        Log.Debug($"Adding child monitor WindowsPrintSpoolerMonitor-KioskPrinter for kiosk printer.");
                        _monitorList.Add(WindowsPrintSpoolerKioskPrinterMonitor);
                    }
                    else
                    {
                        Log.Error($"Could not find KioskPrinterSettings! No monitor added for printer \"{_desiredKioskSettings.PrinterName}\".");
                    }
                }
            }

            // Add WindowsPrintSpoolerMonitor for RestaurantPrinterName
            if (_desiredKioskSettings.RestaurantPrinterName != null)
            {
                if (RestaurantPrinterIsDisabled)
                {
                    Log.Info($"Restaurant printer disabled.");
                }

                if (AllWindowsSpoolerPrintersIdentifier.ToLower().Contains(_desiredKioskSettings.RestaurantPrinterName.ToLower()))
                {
                    Log.Info($"RestaurantPrinterName set to \"{_desiredKioskSettings.RestaurantPrinterName}\". Using RestaurantPrinterSettings.");
                    if (_desiredKioskSettings.RestaurantPrinterSettings != null)
                    {
                        var WindowsPrintSpoolerRestaurantPrinterMonitor = new WindowsPrintSpoolerMonitor(_desiredKioskSettings.RestaurantPrinterSettings, "WindowsPrintSpoolerMonitor-RestaurantPrinter",
                                                                                                                "RestaurantPrinter");
                        Log.Debug($"Adding child monitor WindowsPrintSpoolerMonitor-RestaurantPrinter for restaurant printer.");
                        _monitorList.Add(WindowsPrintSpoolerRestaurantPrinterMonitor);
                    }
                    else
                    {
                        Log.Error($"Could not find RestaurantPrinterSettings! No monitor added for printer \"{_desiredKioskSettings.RestaurantPrinterName}\".");
                    }
                }
            }

            // Add box switch monitor
            if(_desiredKioskSettings.IntrusionDetectorName.Equals(BoxSwitchIdentifier))
            {
                var boxMonitor = new BoxMonitor(_boxSwitchSettings, "BoxSwitchMonitor");
                _monitorList.Add(boxMonitor);
            }

            // Add all RENVIDEX monitors (Requires termMonServer running)
            if (_desiredKioskSettings.PinpadName.Equals(RenvidexIdentifier) || _desiredKioskSettings.PrinterName.Equals(RenvidexIdentifier) || _desiredKioskSettings.IntrusionDetectorName.Equals(RenvidexIdentifier))
            {
                Log.Info($"PinpadName or PrinterName or IntrusionDetectorName set to \"RENVIDEX\". Using DesiredRenvidexSettings.");
                if (_desiredRenvidexSettings != null)
                {
                    Log.Debug(
                        $"DesiredRenvidexSettings found. Assuming RENVIDEX is installed in kiosk, and starting monitors for RENVIDEX.");
                    // Monitors built from this configuration use a two-minute timeout, twice the
                    // one set in InitRenvidex.
                    var KPSWSClientConfiguration = new RenvidexWSClientConfiguration()
                    {
                        ServerAddress = _desiredRenvidexSettings.ServerAddress,
                        ServerPort = _desiredRenvidexSettings.ServerPort,
                        Timeout = new TimeSpan(0, 2, 0)
                    };
                    Log.Debug($"Using server address {_desiredRenvidexSettings.ServerAddress} and port {_desiredRenvidexSettings.ServerPort}");

                    var renvidexSettingsMonitor = _desiredRenvidexSettings.Monitor;

                    string renvidexMonitorName = "";
                    long renvidexMonitorInterval = 0;

                    // In fake mode no real Renvidex monitors are created. _deviceMonitor is set
                    // directly to a fake, and it stays the monitor used for the subscription only
                    // if _monitorList is still empty at the end.
                    if (ShouldFakeMonitor)
                    {
                        renvidexMonitorName = "FakeRenvidexMonitor";
                        if (string.Equals(ConfigurationManager.AppSettings["TORMEVEL.FakeMonitors"],
                            "OpenClose",
                            StringComparison.InvariantCultureIgnoreCase))
                        {
                            const int interval = 300;
                            // Builds 200 events that alternate ok and stopped. Zipping two
                            // sequences of 100 gives 100 pairs, which are flattened as ok,
                            // stopped, ok, stopped. The fake monitor receives them with an
                            // interval of 300.
                            var fakeMonitorCompositeEvents =
                                Enumerable.Repeat(Integrations.RENVIDEX.FakeRenvidexMonitor.RenvidexOk(), 100)
                                    .Zip(Enumerable.Repeat(Integrations.RENVIDEX.FakeRenvidexMonitor.RenvidexStopped(), 100),
                                        (o, s) => new[] {o, s})
                                    .SelectMany(f => f);
                            renvidexMonitorInterval = interval;
                            _deviceMonitor = new Integrations.RENVIDEX.FakeRenvidexMonitor(fakeMonitorCompositeEvents, interval);
                        }
                        else
                        {
                            renvidexMonitorInterval = 30;
                            _deviceMonitor = new Integrations.RENVIDEX.FakeRenvidexMonitor(new List<MonitorEvent>(),
                                30);
                        }
                    }
                    else if (renvidexSettingsMonitor != null)
                    {
                        // ChildMonitorsJson is deserialized without a surrounding catch, so a
                        // missing or invalid value propagates out of StartMonitoring and aborts
                        // startup.
                        var monitors = JsonConvert.DeserializeObject<List<ChildMonitor>>(renvidexSettingsMonitor.ChildMonitorsJson);
                        renvidexMonitorInterval = renvidexSettingsMonitor.Interval;
                        renvidexMonitorName = renvidexSettingsMonitor.Name;

                        // The parent RenvidexMonitor is added first. Each child below gets the
                        // parent's RequestUpdate as its update function, so children can ask the
                        // parent for a refresh.
                        var renvidexMonitor = new RenvidexMonitor(KPSWSClientConfiguration, renvidexMonitorInterval, renvidexMonitorName);
                        Log.Debug($"Adding child monitor {renvidexMonitorName}.");
                        _monitorList.Add(renvidexMonitor);

                        Log.Info($"Found settings for {monitors.Count()} number of monitors.");
                        foreach (ChildMonitor monitor in monitors)
                        {
                            // Children for the terminal, box or printer, matched by their exact
                            // full class names, are skipped when that device is not configured as
                            // Renvidex.
                            if (!_desiredKioskSettings.PinpadName.Equals(RenvidexIdentifier) && monitor.ClassName == "TORMEVEL.Integrations.RENVIDEX.RenvidexTerminalMonitor")
                            {
                                Log.Warn($"Pinpad set to something other than RENVIDEX, skipping monitoring for RenvidexTerminal");
                                continue;
                            }
                            else if (!_desiredKioskSettings.IntrusionDetectorName.Equals(RenvidexIdentifier) && monitor.ClassName == "TORMEVEL.Integrations.RENVIDEX.RenvidexBoxMonitor")
                            {
                                Log.Warn($"IntrusionDetection set to something other than RENVIDEX, skipping monitoring for RenvidexBox");
                                continue;
                            }
                            else if (!_desiredKioskSettings.PrinterName.Equals(RenvidexIdentifier) && monitor.ClassName == "TORMEVEL.Integrations.RENVIDEX.RenvidexPrinterMonitor")
                            {
                                Log.Warn($"PrinterName set to something other than RENVIDEX, skipping monitoring for RenvidexPrinter");
                                continue;
                            }

                            var assemblyName = monitor.ClassName.Substring(0, monitor.ClassName.LastIndexOf('.'));
                            var typeName = monitor.ClassName;
                            // Renvidex child constructors take the client configuration, interval
                            // and name, unlike general monitors, which take the connector and
                            // GuiConnector.
                            var args = new object[] { KPSWSClientConfiguration, monitor.Interval, monitor.Name };
                            var monitorInstance =
                                (Monitor.IMonitor)Activator.CreateInstance(assemblyName, typeName, true,
                                    BindingFlags.Default, null, args,
                                    null, null).Unwrap();
                            Log.Debug($"Adding child monitor {typeName}.");
                            monitorInstance.SetRequestUpdateFunc(renvidexMonitor.RequestUpdate);
                            _monitorList.Add(monitorInstance);
                        }
                    }
                }
            }

            // When fake mode has already set _deviceMonitor and other monitors also exist, the
            // DeviceMonitor built here replaces the fake one.
            if (_monitorList.Count > 0)
            {
                _deviceMonitor = new DeviceMonitor(_desiredKioskSettings.TelemetryInterval, IoTHubConnector.DeviceId, _monitorList);
                Log.Debug($"Starting DeviceMonitor.");
                await _deviceMonitor.Start().ConfigureAwait(false);
            }

            if (_deviceMonitor != null)
            {
                // Disposing an earlier subscription keeps a repeated call from routing events
                // twice. SelectMany with FromAsync starts handling each event without waiting for
                // the previous one to finish, so rule processing for consecutive events can
                // overlap.
                _deviceMonitorSubscription?.Dispose();
                _deviceMonitorSubscription = _deviceMonitor.Events.SelectMany((data) =>
                    Observable.FromAsync(async () =>
                    {
                        // Only MonitorEvent instances change the open/close flags. Every event,
                        // including other IMonitorEvent types, then goes to MonitorEventHandler.
                        if (data is MonitorEvent)
                        {
                            await ProcessOpenCloseRules((MonitorEvent)data).ConfigureAwait(false);
                        }
                        await MonitorEventHandler(data).ConfigureAwait(false);
                    })

                ).Subscribe();
            }

        }

        /// <summary>
        /// Runs each rule group against one event, and each group sets its KioskState flag true or
        /// false through the callbacks. Groups skipped by the conditions below leave their flags as
        /// they were. ShouldBeOpen before and after is compared, statuses are reported on every
        /// call, and an open/close message is sent only when the value changed.
        /// </summary>
        private static async Task ProcessOpenCloseRules(MonitorEvent data)
        {
            // Serializing the event and searching the text for "Heartbeat" keeps heartbeat events
            // out of the debug log. Any event whose JSON contains that word anywhere is also left
            // out.
            if (!JsonConvert.SerializeObject(data, Formatting.Indented).Contains("Heartbeat"))
            {
                Log.Debug($"Got event {JsonConvert.SerializeObject(data, Formatting.Indented)}");
            }

            var oldStatus = KioskState.Instance.ShouldBeOpen;

            RuleProcessor.ProcessRule(OpenCloseRules.RenvidexErrors.ErrorList(), (e) => { KioskState.Instance.RenvidexOk = true; }, (e) => { KioskState.Instance.RenvidexOk = false; }, data);
            if (!ShouldFakePayments)
            {
                RuleProcessor.ProcessRule(TerminalErrors.ErrorList(),
                (e) => { KioskState.Instance.TerminalOk = true; },
                (e) => { KioskState.Instance.TerminalOk = false; },
                data);
            }

            if(!_desiredKioskSettings.IntrusionDetectorName.ToLower().Equals(DisabledIdentifier))
            {
                RuleProcessor.ProcessRule(BoxErrors.ErrorList(),
                (e) => { KioskState.Instance.BoxOk = true; },
                (e) => { KioskState.Instance.BoxOk = false; },
                data);
            }

            // Printer rules are skipped for fake, empty and "Disabled" printer names, so those
            // flags keep the value they already had.
            if (!PrinterNameIsFake && !KioskPrinterIsDisabled)
            {
                RuleProcessor.ProcessRule(PrinterErrors.ErrorList("KioskPrinter"),
                    (e) => { KioskState.Instance.KioskPrinterOk = true; },
                    (e) => { KioskState.Instance.KioskPrinterOk = false; },
                    data);
            }

            if (!RestaurantPrinterNameIsFake && !RestaurantPrinterIsDisabled)
            {
                RuleProcessor.ProcessRule(PrinterErrors.ErrorList("RestaurantPrinter"),
                    (e) => { KioskState.Instance.RestaurantPrinterOk = true; },
                    (e) => { KioskState.Instance.RestaurantPrinterOk = false; },
                    data);
            }

            // Connection rules run for every event, unlike the device-specific groups above.
            RuleProcessor.ProcessRule(ConnectionErrors.ErrorList(),
                (e) =>
                {
                    KioskState.Instance.ConnectionOk = true;
                },(e) =>
                {
                    KioskState.Instance.ConnectionOk = false;
                }, data);
            

            Log.Debug(
                $"Kiosk status. " +
                $"Event {data.sourceType}-{data.sourceId} " +
                $"RENVIDEX: {KioskState.Instance.RenvidexOk} " +
                $"Terminal: {KioskState.Instance.TerminalOk} " +
                $"Box: {KioskState.Instance.BoxOk} " +
                $"KioskPrinter: {KioskState.Instance.KioskPrinterOk} " +
                $"RestaurantPrinter: {KioskState.Instance.RestaurantPrinterOk} " +
                $"Connection: {KioskState.Instance.ConnectionOk}");

            var newStatus = KioskState.Instance.ShouldBeOpen;
            Log.Debug($"Purchase ongoing: {GuiConnector.PurchaseIsOngoing} ShouldBeOpen changed:{!(newStatus == oldStatus)}");

            await KioskState.Instance.ReportMonitorStatuses();

            if (newStatus != oldStatus)
            {
                await TormevelMaintenance.SendMessageToOpenOrCloseKiosk(_telemetryClient, false);
            }
        }

        /// <summary>
        /// Stamps the event with the IP address, host name and store id when they are known, and
        /// records version details. Only ModuleMonitorEvent instances are forwarded to the IoT hub.
        /// Send failures are logged and not rethrown, so a failed send does not end the monitor
        /// subscription that awaits this method.
        /// </summary>
        private static async Task MonitorEventHandler(IMonitorEvent mEvent)
        {
            if (KioskState.Instance.reportedDeviceInfo.deviceIp != null)
            {
                mEvent.deviceIp = KioskState.Instance.reportedDeviceInfo.deviceIp;
            }

            if (!string.IsNullOrEmpty(KioskState.Instance.reportedDeviceInfo.deviceName))
            {
                mEvent.hostName = KioskState.Instance.reportedDeviceInfo.deviceName;
            }
            if(_desiredKioskSettings != null)
            {
                mEvent.storeId = _desiredKioskSettings.StoreId;
            }

            if (mEvent is MonitorEvent)
            {
                // A Version detail that differs from the stored Renvidex version replaces it and
                // reports the device info at once. An equal version causes no report.
                foreach (var detail in ((MonitorEvent)mEvent).details)
                {
                    if (detail is MonitorEvent.Version && !((MonitorEvent.Version)detail).version.Equals(KioskState.Instance.reportedDeviceInfo.renvidexVersion))
                    {
                        KioskState.Instance.reportedDeviceInfo.renvidexVersion = ((MonitorEvent.Version)detail).version;
                        await KioskState.Instance.ReportDeviceInfo();
                    }
                }
            }

            if (mEvent is ModuleMonitorEvent)
            {
                Log.Debug($"DeviceMonitor sending event {mEvent.sourceType} with details:{JsonConvert.SerializeObject(mEvent)}");
                try
                {
                    // Each message gets fresh GUIDs for its message id and correlation id. The
                    // payload is the event with its null properties removed.
                    await IoTHubConnector.SendEvent(new EventMessage
                    {
                        MessageId = $"MonitorEvent-{Guid.NewGuid()}",
                        CorrelationId = Guid.NewGuid().ToString(),
                        Data = removeNullProperties(mEvent),
                        Properties = new Dictionary<string, string>
                        {
                            ["MessageType"] = "MonitorEvent",
                            ["EventSourceType"] = mEvent.sourceType
                        },
                        UserId = $"Kiosk-{IoTHubConnector.DeviceId}"
                    });
                }
                catch (Exception e)
                {
                    Log.Error($"Exception when sending event: {e.GetType()}: {e.Message}", e);
                }
            }

        }

        /// <summary>
        /// Round-trips the event through JSON with NullValueHandling.Ignore, so the returned
        /// Json.NET object has no null-valued properties. For example, {sourceType:"X",
        /// storeId:null} becomes {sourceType:"X"}.
        /// </summary>
        private static object removeNullProperties(IMonitorEvent mEvent)
        {
            return JsonConvert.DeserializeObject<object>(JsonConvert.SerializeObject(mEvent,Formatting.None, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));
        }

        /// <summary>
        /// Hooks process-wide handlers. ProcessExit stops the server and flushes telemetry.
        /// UnhandledException logs the error and asks for a machine restart.
        /// UnobservedTaskException logs the error, treating a lone SocketException as information
        /// rather than an error.
        /// </summary>
        private static void AddLoggingOnUnexpectedErrors()
        {
            AppDomain.CurrentDomain.ProcessExit += (o, e) =>
            {
                if (wssv != null)
                {
                    wssv.Stop();
                    wssv = null;
                }
                Log.Info($"Process exiting");
                _telemetryClient.Flush();
            };
            AppDomain.CurrentDomain.UnhandledException += (o, e) =>
            {
                if (e.ExceptionObject is Exception exception)
                {
                    Log.Error($"An exception was thrown but not handled (IsTerminating: {e.IsTerminating}).",
                        exception);
                }
                else
                {
                    Log.Error(
                        $"An exception was thrown but not handled (IsTerminating: {e.IsTerminating}), but the ExceptionObject is not of type Exception");
                }

                // Restart computer when uncaught exception is thrown from websocket thread
                RequestRestartOfComputer();
                // Telemetry is flushed after the restart request. shutdown.exe waits ten seconds
                // before rebooting, which leaves time for the flush.
                _telemetryClient.Flush();
            };

            TaskScheduler.UnobservedTaskException += (o, e) =>
            {
                // The log level is lowered only when the aggregate holds exactly one inner
                // exception and that exception is a SocketException. Two socket errors in one
                // aggregate are still logged as an error.
                if (e.Exception != null && e.Exception.InnerExceptions.Count == 1 &&
                    e.Exception.InnerException is System.Net.Sockets.SocketException)
                {
                    Log.Info("SocketException found and not reported as error.", e.Exception);
                }
                else
                {
                    Log.Error($"An unobserved task exception has occured.", e.Exception);
                }
                _telemetryClient.Flush();
            };
        }

        /// <summary>
        /// Handlers are produced lazily in this order, so arguments such as _deviceMonitor and the
        /// payment handler are read when the caller enumerates them, not when this method is
        /// called.
        /// </summary>
        private static IEnumerable<MethodCallHandlers.IMethodCallHandler> GetMethodCallHandlers(
            IIoTHubConnector iotHubConnector)
        {
            yield return new MethodCallHandlers.Ping(iotHubConnector);
            yield return new MethodCallHandlers.ReinitializeDeviceClient(iotHubConnector);
            yield return new MethodCallHandlers.RestartKiosk(iotHubConnector, GuiConnector);
            yield return new MethodCallHandlers.RestartService(iotHubConnector, GuiConnector);
            yield return new MethodCallHandlers.ResetMonitors(iotHubConnector, _deviceMonitor);
            yield return new MethodCallHandlers.UploadLogFiles(iotHubConnector);
            yield return new MethodCallHandlers.SetInstallationStatusToError(iotHubConnector);
            yield return new MethodCallHandlers.TakeScreenshotMethod(iotHubConnector, GuiConnector);
            yield return new MethodCallHandlers.MaintenanceService(iotHubConnector, GuiConnector);
            // Reconciliation gets a payment handler built from a fresh TransactionRequestHandler,
            // using the fixed order reference string shown, a new cancellation token, and the
            // settings as they are at enumeration. Creating it also aborts any handler stored in
            // _currentTransactionRequestHandler.
            yield return new MethodCallHandlers.PerformReconciliation(iotHubConnector,
                CreateNewTransactionRequestHandler().CreatePaymentHandler(_transactionSocketConnector,
                    "fakeorderreference", new TransactionCancellationToken(), _paymentMethods,
                    _desiredKioskSettings, _desiredRenvidexSettings, _chipDnaSettings, _adyenSettings, _planetSettings, _WestPaySettings, _NetsSettings));
        }

        private static async Task ConnectToIoTHub(string iotHubConnectionString)
        {
            IoTHubConnector = await DotnetIoTHubConnector.CreateFromConnectionString(iotHubConnectionString, IoTHubConnectionType());
        }

        /// <summary>
        /// Reboots the whole machine, not just the service, through shutdown.exe with a ten-second
        /// delay. In console mode the request is only logged.
        /// </summary>
        private static void RequestRestartOfComputer()
        {
            if (IsRunningAsService)
            {
                Log.Info($"Starting process to restart the {ServiceName}");

                Process.Start("shutdown.exe", "/r /t 10 /d 4:6 /c \"Uncaught node exception occured in TORMEVELService\"");
            }
            else
            {
                Log.Info($"Service restart requested but ignored since the process is not running as a service");
            }
        }

        /// <summary>
        /// Releases resources in order: device monitor, HTTP server, IoT hub connector, then the
        /// event subscription. It also sets the exit code to 0. wssv is set to null so the
        /// ProcessExit handler does not stop it a second time.
        /// </summary>
        private static void Stop()
        {
            Log.Info("Stopping TORMEVEL Service");
            Environment.ExitCode = 0;

            if (_deviceMonitor != null)
            {
                _deviceMonitor.Stop();
                _deviceMonitor.Dispose();
            }

            wssv?.Stop();
            wssv = null;

            IoTHubConnector?.Dispose();
            if (_deviceMonitorSubscription != null) _deviceMonitorSubscription.Dispose();

            Log.Info("Cleanup of TORMEVEL Service resources before closing done");
            _telemetryClient.Flush();
        }

        /// <summary>
        /// Tracks an OpenKiosk or CloseKiosk telemetry event from the desired status, then
        /// broadcasts the settings message. A close that arrives while a purchase is ongoing is
        /// deferred through AddPurchaseHasEndedEvent, so the GUI does not switch during the
        /// purchase. An open is sent at once.
        /// </summary>
        private static async Task SendMessageToOpenOrCloseKiosk()
        {
            Log.Debug("Getting desired settings changed message.");
            var desiredSettingsMessage =
                await KioskState.Instance.GetDesiredSettingsMessage(IoTHubConnector);
            if (desiredSettingsMessage.Settings.Status.ToLowerInvariant().Equals("open"))
            {
                _telemetryClient.TrackEvent("OpenKiosk");
            }
            else
            {
                _telemetryClient.TrackEvent("CloseKiosk");
            }

            if (GuiConnector != null)
            {
                Log.Debug($"Sending message to change open/closed status on Kiosk: {desiredSettingsMessage.Settings.Status}");
                if (desiredSettingsMessage.Settings.Status != "open" && GuiConnector.PurchaseIsOngoing)
                {
                    Log.Debug($"Purchase is ongoing and trying to close kiosk, waiting until purchase is finished");
                    GuiConnector.AddPurchaseHasEndedEvent(async () =>
                    {
                        await GuiConnector.BroadcastAsync(desiredSettingsMessage);
                    }, true);
                }
                else
                {
                    await GuiConnector.BroadcastAsync(desiredSettingsMessage);
                }
            }
            else
            {
                Log.Debug("GuiConnector is missing. Cannot send");
            }
        }

        /// <summary>
        /// Aborts whatever handler is stored in _currentTransactionRequestHandler before returning
        /// a new one, so starting a transaction ends the previous one. The new handler is not
        /// stored here; the caller assigns it.
        /// </summary>
        private static TransactionRequestHandler CreateNewTransactionRequestHandler()
        {
            lock (_currentTransactionRequestHandlerCreationLockObject)
            {
                if (_currentTransactionRequestHandler != null)
                {
                    _currentTransactionRequestHandler.Abort();
                }

                return new TransactionRequestHandler(_orderHandler, IoTHubConnector.DeviceId, _monitorList);
            }
        }

        /// <summary>
        /// Runs the async handler on the thread pool and blocks this server thread until it
        /// returns. A returned value above 100 becomes the status code. A return of 0 means
        /// HttpRequest has already written the response and set its status.
        /// </summary>
        internal static void OnHttpRequest(object sender, HttpRequestEventArgs e)
        {
            var req = e.Request;
            var res = e.Response;
            res.SendChunked = true;
            res.AddHeader("Access-Control-Allow-Origin", "*");
            var statusCode = Task.Run(() => HttpRequest(req, res)).Result;

            if (statusCode > 100)
            {
                try
                {
                    res.StatusCode = statusCode;
                }
                catch (Exception ex)
                {
                    Log.Error("Could not set statuscode. Exception: " + ex.Message);
                }
            }
        }

        public static async Task<int> HttpRequest(Net.HttpListenerRequest req,
            Net.HttpListenerResponse res)
        {
            try
            {
                Log.Debug($"--> {req.HttpMethod} {req.Url}");
                if (req.UserHostAddress.IndexOf("::1") == -1 && req.UserHostAddress.IndexOf("127.0.0.1") == -1)
                {
                    return (int)Net.HttpStatusCode.Forbidden;
                }

                UriBuilder myUri = new UriBuilder(req.Url);
                var myQueryParameters = Helpers.ParseQueryString(myUri.Query);

                var orderReference = myQueryParameters["refnr"];
                orderReference = orderReference ?? myQueryParameters["reference"];

                switch (req.Url.AbsolutePath)
                {
                    case "/kiosk/settings/reported":
                        // Only the properties present in the PUT body change; all the others keep
                        // the hub's current reported values.
                        req.EnsureHttpMethod(HttpMethod.Put);
                        var newStatus = await GetReportedPropertyAsUpdatedByRequest<ReportedCurrentStatus>(req);
                        await IoTHubConnector.SetReportedProperties(newStatus);
                        return (int)Net.HttpStatusCode.OK; //Reporting as desired done. We are done here!
                    case "/kiosk/settings/desired":
                        req.EnsureHttpMethod(HttpMethod.Get);
                        return await res.WriteJson(_desiredKioskSettings);
                    case "/kiosk/disableprintingandpayment":
                        req.EnsureHttpMethod(HttpMethod.Put);
                        // A demo kiosk gets 200 after the change event is sent. Any other kiosk
                        // gets 403, and no event is sent.
                        if (IsKioskADemoKiosk())
                        {
                            await SendChangePrintingAndPaymentSettingEvent(new ChangeDemoKioskPaymentSettingCommand() { EnableKioskPayment = false });
                            return (int)Net.HttpStatusCode.OK;
                        }
                        return (int)Net.HttpStatusCode.Forbidden;
                    case "/kiosk/enableprintingandpayment":
                        req.EnsureHttpMethod(HttpMethod.Put);
                        if (IsKioskADemoKiosk())
                        {
                            await SendChangePrintingAndPaymentSettingEvent(new ChangeDemoKioskPaymentSettingCommand() { EnableKioskPayment = true });
                            return (int)Net.HttpStatusCode.OK;
                        }
                        return (int)Net.HttpStatusCode.Forbidden;
                    case "/kiosk/log/info":
                        req.EnsureHttpMethod(HttpMethod.Post);
                        // The raw request body is logged as text, without any parsing.
                        _kioskLogger.Info(await req.InputStream.ReadToEndAsync());
                        return (int)Net.HttpStatusCode.OK;
                    case "/kiosk/log/warn":
                        req.EnsureHttpMethod(HttpMethod.Post);
                        _kioskLogger.Warn(await req.InputStream.ReadToEndAsync());
                        return (int)Net.HttpStatusCode.OK;
                    case "/kiosk/log/error":
                        req.EnsureHttpMethod(HttpMethod.Post);
                        _kioskLogger.Error(await req.InputStream.ReadToEndAsync());
                        return (int)Net.HttpStatusCode.OK;
                    case "/settings/version/reported":
                        req.EnsureHttpMethod(HttpMethod.Get);
                        return await res.WriteJson(await IoTHubConnector.GetReportedProperties<ReportedVersionSettings>());
                    case "/transaction/do":
                        req.EnsureHttpMethod(HttpMethod.Post);
                        // Starting a transaction aborts any one still stored. The new handler
                        // stays reachable by /transaction/abort until HandleRequest returns, and
                        // then the field is cleared.
                        _currentTransactionRequestHandler = CreateNewTransactionRequestHandler();
                        var statuscode = await _currentTransactionRequestHandler.HandleRequest(req, res,
                            _transactionSocketConnector, _paymentMethods, _desiredKioskSettings, _desiredRenvidexSettings, _chipDnaSettings, _adyenSettings, _planetSettings, _WestPaySettings, _NetsSettings);
                        _currentTransactionRequestHandler = null;
                        return (int)statuscode;
                    case "/transaction/abort":
                        req.EnsureHttpMethod(HttpMethod.Post);
                        // Returns 400 when no transaction is running, 200 when the transaction can
                        // be cancelled and Abort succeeds, and 403 otherwise.
                        if (_currentTransactionRequestHandler != null)
                        {
                            if (_currentTransactionRequestHandler.CanBeCancelled &&
                                _currentTransactionRequestHandler.Abort())
                            {
                                return (int)Net.HttpStatusCode.OK;
                            }

                            return (int)Net.HttpStatusCode.Forbidden;
                        }

                        return (int)Net.HttpStatusCode.BadRequest;
                    case "/transaction/properties":
                        req.EnsureHttpMethod(HttpMethod.Get);
                        // multipleTenders is always false. paymentMethods is the shared list,
                        // which after a successful rebuild holds one entry.
                        var data = new
                        {
                            multipleTenders = false,
                            paymentMethods = _paymentMethods
                        };

                        return await res.WriteJson(data);
                    case "/printer/status":
                        throw new NotSupportedException();
                    case "/printing/properties":
                        req.EnsureHttpMethod(HttpMethod.Get);
                        var printProps = new
                        {
                            receiptTypes = _desiredKioskSettings.SupportedReceiptTypes
                        };
                        return await res.WriteJson(printProps);
                    case "/bridge/jsbridge.js":
                        req.EnsureHttpMethod(HttpMethod.Get);
                        // The script is an embedded resource whose name is the assembly name of
                        // KioskData plus ".Service.InjectionScripts.JsBridge.js". The status is
                        // set directly here and 0 is returned, so OnHttpRequest leaves it
                        // unchanged.
                        using (var jsBridgeStream =
                            Assembly.GetAssembly(typeof(KioskData)).GetManifestResourceStream(typeof(KioskData).Assembly.GetName().Name + ".Service.InjectionScripts.JsBridge.js"))
                        {
                            try
                            {
                                res.ContentType = "application/json";
                                res.StatusCode = (int)Net.HttpStatusCode.OK;
                                jsBridgeStream.CopyTo(res.OutputStream);
                                res.OutputStream.Flush();
                                return 0;
                            }
                            catch (Exception ex)
                            {
                                Log.Error("Exception while writing to connection. " + ex.Message);
                                return (int)Net.HttpStatusCode.InternalServerError;
                            }
                        }

                    default: return (int)Net.HttpStatusCode.NotFound;
                }
            }
            catch (Exception ex)
            {
                // The status is set before the body is written, and 0 is returned so OnHttpRequest
                // does not set it again. message prefers the inner exception's text, while Message
                // keeps the outer one's.
                res.StatusCode = (int)Net.HttpStatusCode.InternalServerError;
                Log.Error("Exception occured during request handling", ex);
                await res.WriteJson(new
                {
                    message = ex.InnerException == null ? ex.Message : ex.InnerException.Message,
                    ex.Message,
                    exceptionType = ex.GetType().FullName,
                    innerExceptionType = ex.InnerException?.GetType().FullName
                });
                return 0;
            }
        }

        /// <summary>
        /// Awaits the send, converted to an observable with a five-second Timeout. If the hub does
        /// not complete within five seconds, a TimeoutException surfaces and HttpRequest answers
        /// 500.
        /// </summary>
        private static async Task SendChangePrintingAndPaymentSettingEvent(ChangeDemoKioskPaymentSettingCommand setting)
        {
            await IoTHubConnector.SendEvent(new EventMessage
            {
                MessageId = $"ChangePaymentSetting-{Guid.NewGuid()}",
                CorrelationId = Guid.NewGuid().ToString(),
                Data = setting,
                Properties = new Dictionary<string, string>
                {
                    ["MessageType"] = "ChangePaymentSetting"
                },
                UserId = $"Kiosk-{IoTHubConnector.DeviceId}"
            }).ToObservable().Timeout(TimeSpan.FromSeconds(5));
        }

        /// <summary>
        /// Read from the current desired kiosk settings, so a settings update changes the answer
        /// for the next request.
        /// </summary>
        private static bool IsKioskADemoKiosk()
        {
            return _desiredKioskSettings.IsDemoKiosk;
        }

        /// <summary>
        /// Copies each key of the expando into the public property with exactly the same name on
        /// target, and ignores keys that have no match. Values are assigned as parsed, without
        /// conversion, so each value must already have a type the property accepts, or SetValue
        /// throws.
        /// </summary>
        private static void UpdatePropertiesForAllGivenNewValues(object target, dynamic newValues)
        {
            PropertyInfo[] properties = target.GetType().GetProperties();

            (newValues as IDictionary<string, object>).Keys.ToList().ForEach(propertyName =>
            {
                PropertyInfo prop = properties.SingleOrDefault(p => p.Name == propertyName);
                if (prop != null)
                {
                    prop.SetValue(target, (newValues as IDictionary<string, object>)[propertyName]);
                }
            });
        }

        /// <summary>
        /// Partial update of reported properties: reads the current values from the hub, overlays
        /// the keys sent in the body and returns the merged object. For example, current
        /// {status:"open", reason:""} with body {"status":"closed"} gives {status:"closed",
        /// reason:""}.
        /// </summary>
        private static async Task<ReportedPropertiesType> GetReportedPropertyAsUpdatedByRequest<ReportedPropertiesType>(Net.HttpListenerRequest req) where ReportedPropertiesType : class, new()
        {
            var newSettings = await req.InputStream.ReadJsonAsExpandoObject();
            var currentSettings = await IoTHubConnector.GetReportedProperties<ReportedPropertiesType>();

            UpdatePropertiesForAllGivenNewValues(currentSettings, newSettings);

            return currentSettings;
        }

        /// <summary>
        /// A non-null key is applied to the active telemetry configuration and to every Application
        /// Insights appender on the root logger; each appender needs ActivateOptions before the key
        /// takes effect. A new session id then marks the change. A null key only logs a warning and
        /// keeps the current key.
        /// </summary>
        private static void UpdateApplicationInsightsInstrumentationKey(string instrumentationKey)
        {
            if (instrumentationKey != null)
            {
                Log.Debug($"Settings Application Insights instrumentation key to {instrumentationKey}");
                TelemetryConfiguration.Active.InstrumentationKey = instrumentationKey;
                foreach (var appender in ((Hierarchy)LogManager.GetRepository()).Root.Appenders)
                {
                    if (appender is ApplicationInsightsAppender aiAppender && aiAppender != null)
                    {
                        aiAppender.InstrumentationKey = instrumentationKey;
                        aiAppender.ActivateOptions();
                    }
                }

                _telemetryClient.Context.Session.Id = Guid.NewGuid().ToString();
                _telemetryClient.TrackEvent("UpdatedInstrumentationKey");
            }
            else
            {
                Log.Warn("No instrumentation key for Application Insights set");
            }
        }

        /// <summary>
        /// Maps four level names, ignoring case. Anything else, such as "FATAL" or "verbose",
        /// yields Info. Callers only pass non-null values.
        /// </summary>
        private static log4net.Core.Level LevelFromString(string level)
        {
            switch (level.ToUpper())
            {
                case "DEBUG":
                    return log4net.Core.Level.Debug;
                case "INFO":
                    return log4net.Core.Level.Info;
                case "WARN":
                    return log4net.Core.Level.Warn;
                case "ERROR":
                    return log4net.Core.Level.Error;
            }

            return log4net.Core.Level.Info;
        }

        /// <summary>
        /// Replaces the filters on the Application Insights and rolling-file appenders with the
        /// same range, from the given level up to Fatal. For example, "WARN" keeps Warn through
        /// Fatal and drops Info and Debug. Other appenders are not changed, and a null level
        /// changes nothing. RaiseConfigurationChanged then notifies the repository's listeners.
        /// </summary>
        private static void UpdateLogLevel(string appInsightsLogLevel)
        {
            if (appInsightsLogLevel != null)
            {
                Log.Debug($"Setting Application Insights loglevel to {appInsightsLogLevel}");

                foreach (var appender in ((Hierarchy)LogManager.GetRepository()).Root.Appenders)
                {
                    if (appender is ApplicationInsightsAppender aiAppender)
                    {
                        aiAppender.ClearFilters();
                        aiAppender.AddFilter(new LevelRangeFilter()
                        {
                            LevelMin = LevelFromString(appInsightsLogLevel),
                            LevelMax = log4net.Core.Level.Fatal
                        });
                    }

                    if (appender is log4net.Appender.RollingFileAppender rollingFileAppender)
                    {
                        rollingFileAppender.ClearFilters();
                        rollingFileAppender.AddFilter(new LevelRangeFilter()
                        {
                            LevelMin = LevelFromString(appInsightsLogLevel),
                            LevelMax = log4net.Core.Level.Fatal
                        });
                    }
                }
                ((Hierarchy)LogManager.GetRepository()).RaiseConfigurationChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Creates the real order handler only once. Later calls with a different URL or token
        /// leave the existing handler in place, and a missing URL or token only logs an error. When
        /// a fake order handler is configured, every call returns at once.
        /// </summary>
        private static void UpdateOrderHandler(string fOServicesUrl, string fOServicesToken, MethodCallHandlers.OrderPlacementResponseDeviceMethodHandler orderResponseDeviceMethodHandler)
        {
            if (ShouldFakeOrderHandler)
            {
                return; // Ignore order handler changes when fake order handler is used in development
            }

            if (_orderHandler == null)
            {
                if (string.IsNullOrEmpty(fOServicesUrl) ||
                    string.IsNullOrEmpty(fOServicesToken))
                {
                    Log.Error(
                        "Setting FOServicesUrl and/or FOServicesToken is missing! No orderhandler could be created!");
                }
                else
                {
                    _orderHandler = new LocalOrderHandler(fOServicesUrl, fOServicesToken, IoTHubConnector.DeviceId);
                }
            }
        }
    }
}
