/*
 * Sets the open or closed status that the kiosk GUI shows. The status comes from two sources: the
 * desired settings from Program.IoTHubConnector, and a ".kioskclosed" marker file in a watched
 * directory. A close that arrives during a purchase is queued as a runOnce purchase-ended callback
 * on Program.GuiConnector, and other changes are broadcast at once. The file handlers use
 * Program.GuiConnector without a null check, so it must be set before
 * EnableFilesystemWatcherForCloseKioskEvent runs. KioskClosingRequested records whether the file
 * currently asks for a close.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reactive.Linq;
using System.Threading.Tasks;
using TORMEVEL.Contracts.Service;
using TORMEVEL.Contracts.Service.Messages;
using Microsoft.ApplicationInsights;
using log4net;

namespace TORMEVEL.Services
{
    internal class TormevelMaintenance
    {
        static readonly ILog Log = LogManager.GetLogger(typeof(TormevelMaintenance));

        static FileSystemWatcher _closeKioskFileWatcher;

        const string CLOSE_KIOSK_FILENAME = ".kioskclosed";

        internal static async Task SendMessageToOpenOrCloseKiosk(TelemetryClient telemetryClient, bool forceClosedKiosk = false)
        {
            Log.Debug("Getting desired settings changed message.");
            var desiredSettingsMessage = await KioskState.Instance.GetDesiredSettingsMessage(Program.IoTHubConnector);
            // A forced close overrides the fetched status and gives the message a new SettingsId.
            if (forceClosedKiosk)
            {
                desiredSettingsMessage.Settings.Status = "Closed";
                desiredSettingsMessage.Settings.SettingsId = Guid.NewGuid().ToString();
            }
            // The comparison ignores case. Any value other than "open", such as "Closed", is
            // tracked as CloseKiosk.
            if (desiredSettingsMessage.Settings.Status.ToLower() == "open")
            {
                telemetryClient.TrackEvent("OpenKiosk");
            }
            else
            {
                telemetryClient.TrackEvent("CloseKiosk");
            }
            if (Program.GuiConnector != null)
            {
                Log.Debug("Sending message to change open/closed status on Kiosk: " + desiredSettingsMessage.Settings.Status);
                // A close is held back only while a purchase is ongoing and
                // KioskState.Instance.BoxOk is true. For example, "Closed" with a purchase ongoing
                // and BoxOk false is sent now, and the purchase flag is cleared.
                if (desiredSettingsMessage.Settings.Status.ToLower() != "open" && Program.GuiConnector.PurchaseIsOngoing && KioskState.Instance.BoxOk)
                {
                    Log.Debug("Purchase is ongoing and trying to close kiosk, waiting until purchase is finished");
                    // Broadcasts the message fetched now, not fresh settings, after the next
                    // purchase ends. runOnce removes the callback once it has run.
                    Program.GuiConnector.AddPurchaseHasEndedEvent(async () =>
                    {
                        await Program.GuiConnector.BroadcastAsync(desiredSettingsMessage);
                    },true);
                }
                else
                {
                    // Clearing the flag means a close file arriving later takes the immediate
                    // path.
                    Program.GuiConnector.PurchaseIsOngoing = false;
                    await Program.GuiConnector.BroadcastAsync(desiredSettingsMessage);
                }
            }
            else
            {
                Log.Debug("_guiConnector is missing. Cannot send");
            }
        }

        /// <summary>
        /// Set by the marker-file handlers: true once a file-driven close is sent, false when the
        /// file is deleted.
        /// </summary>
        public static bool KioskClosingRequested = false;

        internal static async Task EnableFilesystemWatcherForCloseKioskEvent(string path)
        {
            // Check if .kioskclosed file exists since start:
            if (File.Exists(path + @"\" + CLOSE_KIOSK_FILENAME))
            {
                // Builds a Created event by hand, so a file that was already there is handled the
                // same way as a new one.
                FileSystemEventArgs e = new FileSystemEventArgs(WatcherChangeTypes.Created, path, CLOSE_KIOSK_FILENAME);
                await FileCreated(null, e);
            }

            // With the FileName filter, events fire only for the exact marker name being created,
            // renamed or deleted.
            _closeKioskFileWatcher = new FileSystemWatcher(path)
            {
                NotifyFilter = NotifyFilters.FileName,
                Filter = CLOSE_KIOSK_FILENAME
            };
            _closeKioskFileWatcher.Created += (async (s, e) => await FileCreated(s, e));
            // Renaming a file to the marker name is treated as creating it.
            _closeKioskFileWatcher.Renamed += (async (s, e) => await FileCreated(s, e));
            _closeKioskFileWatcher.Deleted += (async (s, e) => await FileDeleted(s, e));
            _closeKioskFileWatcher.EnableRaisingEvents = true;
        }

        static async Task FileCreated(Object sender, FileSystemEventArgs e)
        {
            // The file's text is read only while a purchase is ongoing, because of the
            // short-circuit. Exactly "force" skips the wait, and text such as "force\n" does not
            // match.
            if (Program.GuiConnector.PurchaseIsOngoing && File.ReadAllText(e.FullPath) != "force")
            {
                Log.Info("File " + CLOSE_KIOSK_FILENAME + " found. Sending request to close kiosk as soon as no ongoing purchase is present.");
                Program.GuiConnector.AddPurchaseHasEndedEvent(async () =>
                {
                    KioskClosingRequested = true;
                    await SendNewStatusToGui("closed");
                },true);
            }
            else
            {
                Log.Info("File " + CLOSE_KIOSK_FILENAME + " with text \"force\" found. Sending request to close kiosk immediately.");
                KioskClosingRequested = true;
                await SendNewStatusToGui("closed");
            }
        }

        static async Task FileDeleted(Object sender, FileSystemEventArgs e)
        {
            // A deletion reopens the kiosk at once, whether or not a purchase is ongoing.
            KioskClosingRequested = false;
            await SendNewStatusToGui("open");
        }

        static async Task SendNewStatusToGui(string status)
        {
            // Fetches the current desired settings and replaces only Status, with lowercase "open"
            // or "closed". SettingsId stays as fetched.
            DesiredKioskSettingsMessage message = await KioskState.Instance.GetDesiredSettingsMessage(Program.IoTHubConnector);
            message.Settings.Status = status;
            await Program.GuiConnector.BroadcastAsync(message);
        }


    }
}
