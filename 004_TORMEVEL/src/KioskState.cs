/*
 * Tracks device health flags for the kiosk, decides whether it should be open, and reports that
 * decision to the IoT hub. GetDesiredSettingsMessage stores the hub connector and fetches desired
 * settings, keeping the cached copy on failure. It then reads ShouldBeOpen, which applies one-time
 * overrides before ShouldBeOpenLogic computes the result and a Reason string. Next it rewrites the
 * settings Status to Open or Closed and calls ReportStatus. The Report methods do nothing until
 * GetDesiredSettingsMessage has stored a connector, and they are skipped while ConnectionOk is
 * false.
 */
using TORMEVEL.Contracts;
using TORMEVEL.Contracts.Service.Messages;
using TORMEVEL.IoTHub;
using TORMEVEL.Monitor;
using TORMEVEL.PaymentHandlers;
using TORMEVEL.Services;
using Microsoft.ApplicationInsights.DataContracts;
using log4net;
using System;
using System.Threading.Tasks;

namespace TORMEVEL
{
    public class KioskState
    {
        static readonly ILog Log = LogManager.GetLogger(typeof(KioskState));
        /// <summary>
        /// Reads made before any settings exist rerun the override block each time, because this
        /// stays false until then.
        /// </summary>
        bool isInitialStatesSet = false;
        
        public bool BoxOk { get; set; } = false;
        public bool RenvidexOk { get; set; } = false;
        public bool KioskPrinterOk { get; set; } = false;
        public bool RestaurantPrinterOk { get; set; } = false;
        /// <summary>
        /// Starts true, unlike the other flags, so the first GetDesiredSettingsMessage call tries
        /// the hub fetch, which is skipped while this is false.
        /// </summary>
        public bool ConnectionOk { get; set; } = true;
        public bool TerminalOk { get; set; } = false;

        private TORMEVEL.Contracts.DesiredKioskSettings _settings { get; set; } = null;
        private IIoTHubConnector iotHubConnector { get; set; }
        /// <summary>
        /// Built by ShouldBeOpenLogic, prefixed by GetDesiredSettingsMessage and sent by
        /// ReportStatus; empty whenever the checks pass.
        /// </summary>
        private string Reason { get; set; }
        /// <summary>
        /// The first read with settings applies the fake and disabled overrides once, then delegates to
        /// ShouldBeOpenLogic. Later settings changes never reapply them.
        /// </summary>
        public bool ShouldBeOpen
        {
            get
            {

                // If this runs before any settings are fetched, only the fake-mode overrides and
                // the connection override apply, and a later pass with settings applies the rest.
                if (!isInitialStatesSet)
                {
                    if (Program.ShouldFakePayments)
                        this.TerminalOk = true;
                    // A pinpad or printer whose configured name is empty or "Fake" is marked
                    // healthy here.
                    if (this._settings != null)
                    {
                        if (this._settings.PinpadName.Equals("") || this._settings.PinpadName.Equals("Fake"))
                            this.TerminalOk = true;
                    }
                    if (this._settings != null)
                    {
                        if (this._settings.PrinterName.Equals("") || this._settings.PrinterName.Equals("Fake"))
                            this.KioskPrinterOk = true;
                    }
                    if (this._settings != null && this._settings.RestaurantPrinterName != null)
                    {
                        if (this._settings.RestaurantPrinterName.Equals("") || this._settings.RestaurantPrinterName.Equals("Fake"))
                            this.RestaurantPrinterOk = true;
                    }
                    // A disabled intrusion detector clears both the RENVIDEX and box checks.
                    if (this._settings != null && this._settings.IntrusionDetectorName.ToLower().Equals("disabled"))
                    {
                        this.RenvidexOk = true;
                        this.BoxOk = true;
                    }
                    
                    // With the connection monitor inactive, ConnectionOk is forced true so it
                    // cannot hold the kiosk closed.
                    if (!ConnectionMonitor.IsActive)
                        ConnectionOk = true;

                    // Fake RENVIDEX mode also marks both printers healthy, not just RENVIDEX and
                    // the box.
                    if (Program.ShouldFakeRENVIDEX)
                    {
                        this.RenvidexOk = true;
                        this.BoxOk = true;
                        this.KioskPrinterOk = true;
                        this.RestaurantPrinterOk = true;
                    }                    
                    isInitialStatesSet = this._settings != null;
                }
                // Evaluated on every read, so flag changes made by monitors after the overrides
                // still change the result.
                return this.ShouldBeOpenLogic;
            }
            
        }
        public bool ShouldBeOpenLogic
        {
            get
            {
                if (TORMEVEL.Services.TormevelMaintenance.KioskClosingRequested)
                    return false;

                // One working printer is enough: KioskPrinterOk false with RestaurantPrinterOk
                // true gives printersOk true.
                var printersOk = KioskPrinterOk || RestaurantPrinterOk;
                // All five checks must pass, and a maintenance closing request above overrides
                // them all.
                var shouldBeOpen = RenvidexOk && TerminalOk && BoxOk && printersOk && ConnectionOk;

                if (!shouldBeOpen)
                {
                    // RENVIDEX is listed in the reason only when the printer or pinpad is
                    // configured as RENVIDEX, and the box only when the intrusion detector is not
                    // disabled. Without settings neither is listed. For example, with TerminalOk
                    // false and no settings, Reason is "Terminal: False KioskPrinter: False
                    // RestaurantPrinter: False ConnectionOk: True".
                    var RENVIDEXCheckActiveForProperty = _settings != null && (_settings.PrinterName.Equals("RENVIDEX") || _settings.PinpadName.Equals("RENVIDEX"));
                    var BoxCheckActiveForSetting = _settings != null && !_settings.IntrusionDetectorName.ToLower().Equals("disabled");

                    // Reset before rebuilding so text from an earlier read is not carried over.
                    Reason = "";
                    if (RENVIDEXCheckActiveForProperty)
                        Reason = $"Renvidex: {RenvidexOk} ";
                    Reason += $"Terminal: {TerminalOk} ";
                    if (BoxCheckActiveForSetting)
                        Reason += $"Box: {BoxOk} ";

                    Reason += $"KioskPrinter: {KioskPrinterOk} RestaurantPrinter: {RestaurantPrinterOk} " +
                        $"ConnectionOk: {ConnectionOk}";

                    // Logged on each failing read; GetDesiredSettingsMessage reads ShouldBeOpen a
                    // second time when the desired status is open, so one pass can log twice.
                    Log.Error($"Kiosk should not be open. {Reason}");
                    return shouldBeOpen;
                }
                // Cleared so ReportStatus does not send a stale reason once the checks pass.
                Reason = "";
                return shouldBeOpen;
            }
        }

        public ReportedDeviceInfo reportedDeviceInfo = new ReportedDeviceInfo();
        /// <summary>
        /// Shared instance whose initializer restates the property defaults.
        /// </summary>
        public static KioskState Instance { get; } = new KioskState
        {
            BoxOk = false,
            RenvidexOk = false,
            KioskPrinterOk = false,
            TerminalOk = false,
            RestaurantPrinterOk = false,
            ConnectionOk = true,
        };

        /// <summary>
        /// Returns the newest settings, or the cached ones when the fetch is skipped or fails;
        /// Settings is null if no fetch has succeeded yet.
        /// </summary>
        public async Task<DesiredKioskSettingsMessage> GetDesiredSettingsMessage(IIoTHubConnector iotHubConnector)
        {
            // Stored here so that ReportStatus, ReportMonitorStatuses and ReportDeviceInfo have a
            // connector to use.
            this.iotHubConnector = iotHubConnector;
            Log.Debug($"Getting desired settings from IoT hub");
            // We don't want kiosk to open when already open. So we save the current status
            bool currentStatus = false;
            // Holds the previous pass's decision, because Status is overwritten below with Open or
            // Closed.
            if (this._settings != null)
                currentStatus = this._settings.Status.Equals("open", StringComparison.InvariantCultureIgnoreCase);

            if (ConnectionOk)
            {
                try
                {
                    this._settings = await iotHubConnector.GetDesiredProperties<TORMEVEL.Contracts.DesiredKioskSettings>();
                }
                catch (Exception ex)
                {
                    Log.Debug($"Exception when trying to get settings. Exception: {ex.Message}");
                    Log.Debug($"Sending cached copy of settings.");
                }
            }

            // This read applies the one-time overrides against the freshly fetched settings before
            // willBeOpen is computed.
            Log.Debug($"Kiosk should be {(ShouldBeOpen ? "open" : "closed")}");
            if (this._settings != null)
            {
                // If kiosk should be closed while the settings are open it will be closed here
                var willBeOpen = this._settings.Status.Equals("open", StringComparison.InvariantCultureIgnoreCase) && ShouldBeOpen;
                if (!willBeOpen)
                {
                    // Reason still holds the details from the last ShouldBeOpen read, which are
                    // empty when only the desired status caused the closing.
                    Reason = "Desired setting Status: " + this._settings.Status + " " + Reason;
                }
                this._settings.Status = willBeOpen ? "Open" : "Closed";
                // On the first pass currentStatus is false, so an Open result there also gets a
                // new SettingsId.
                if (willBeOpen != currentStatus)
                {
                    // We force a restart caused by opening or closing
                    this._settings.SettingsId = Guid.NewGuid().ToString();
                }
                // Reports the rewritten Status and Reason rather than the hub's desired values.
                await ReportStatus();
            }

            return new DesiredKioskSettingsMessage()
            {
                Settings = this._settings,
                ConnectionOk = ConnectionOk
            };
        }

        /// <summary>
        /// Sends reportedDeviceInfo as other code filled it in; a failure is only logged at debug
        /// level.
        /// </summary>
        public async Task ReportDeviceInfo()
        {
            if (ConnectionOk && iotHubConnector != null)
            {
                try
                {
                    await iotHubConnector.SetReportedProperties<TORMEVEL.Contracts.ReportedDeviceInfo>(reportedDeviceInfo).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Log.Debug($"Exception when trying to report settings. Exception: {ex.Message}");
                }
            }
        }

        public async Task ReportStatus()
        {
            if (ConnectionOk && iotHubConnector != null)
            {
                try
                {
                    // Read-modify-write: the current reported section is fetched, and only status,
                    // reason and time are changed before it is written back.
                    var currentProperties = await iotHubConnector.GetReportedProperties<TORMEVEL.Contracts.ReportedCurrentStatus>().ConfigureAwait(false);
                    currentProperties.status = this._settings?.Status;
                    currentProperties.reason = this.Reason;
                    // Local time, whereas the heartbeat reports UTC.
                    currentProperties.time = DateTime.Now;
                    await iotHubConnector.SetReportedProperties<TORMEVEL.Contracts.ReportedCurrentStatus>(currentProperties).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Log.Debug($"Exception when trying to report settings. Exception: {ex.Message}");
                }
            }
        }

        public async Task ReportMonitorStatuses()
        {
            if (ConnectionOk && iotHubConnector != null)
            {
                try
                {
                    // Same read-modify-write pattern; ConnectionOk is not among the flags reported
                    // here.
                    var currentProperties = await iotHubConnector.GetReportedProperties<TORMEVEL.Contracts.ReportedMonitors>().ConfigureAwait(false);
                    currentProperties.renvidexOk = RenvidexOk;
                    currentProperties.kioskPrinterOk = KioskPrinterOk;
                    currentProperties.restaurantPrinterOk = RestaurantPrinterOk;
                    currentProperties.terminalOk = TerminalOk;
                    currentProperties.boxOk = BoxOk;
                    currentProperties.time = DateTime.Now;
                    await iotHubConnector.SetReportedProperties<TORMEVEL.Contracts.ReportedMonitors>(currentProperties).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Log.Debug($"Exception when trying to report settings. Exception: {ex.Message}");
                }
            }
        }
    }
}
