/*
 * Keeps the device's reported version in step with the desired version held by the IoT Hub
 * connector, and installs a new package when asked. StartListeningToDesiredVersionChanges first
 * reports the version found in app settings. Unless the TORMEVEL_ALLOWUPDATE variable disables
 * updates, it then starts a background loop that drains a queue of change signals. For each
 * signal, CheckForVersionChanges may send a SendKioskUpdatePackage event, and the reply is
 * expected as the UpdateFox direct method carrying a SaS link and a hash. UpdateFoxWithSaSPackage
 * then downloads the package, checks its SHA-256, extracts the zip, copies the running config into
 * it and launches the PowerShell installer, writing each stage into the reported Status.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using TORMEVEL.Contracts;
using log4net;
using Microsoft.Azure.Devices.Client;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Collections;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Text;
using TORMEVEL.IoTHub;
using System.Diagnostics;
using System.Reactive;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.IO;
using System.Management.Automation;

namespace TORMEVEL
{
    /// <summary>
    /// One instance owns the queue and the background loop, so
    /// StartListeningToDesiredVersionChanges is meant to be called once per instance.
    /// </summary>
    public class TormevelUpdater
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TormevelUpdater));

        private IIoTHubConnector _iotHubConnector;
        /// <summary>
        /// Holds the loop started in StartListeningToDesiredVersionChanges; it stays null when
        /// updates are disabled by the environment variable.
        /// </summary>
        private Task _processQueuedVersionChanges;
        /// <summary>
        /// Entries are placeholder objects whose content is never read; each one only means
        /// "re-read the desired properties", so three quick notifications cause three checks in a
        /// row.
        /// </summary>
        private Queue _versionChangesToProcess = new Queue();

        public TormevelUpdater(IIoTHubConnector iotHubConnector)
        {
            _iotHubConnector = iotHubConnector;
        }

        /// <summary>
        /// Reporting the installed version comes first, so the hub sees the current version even
        /// when updates are disabled and no handler is registered.
        /// </summary>
        public async Task StartListeningToDesiredVersionChanges()
        {
            await UpdateReportedVersion().ConfigureAwait(false);

            // The comparison is exact and case-sensitive, so an unset variable or "False" leaves
            // updates enabled.
            if (Environment.GetEnvironmentVariable("TORMEVEL_ALLOWUPDATE") == "false")
            {
                Log.Warn("The TORMEVEL_ALLOWUPDATE environment variable is set to false, ignoring any update requests");
                return;
            }

            Log.Debug("Starting to listen for desired version changes");
            // This loop runs for the life of the process and consumes what the desired-property
            // callback below enqueues.
            _processQueuedVersionChanges = Task.Factory.StartNew(ProcessQueuedVersionChanges);

            // The callback only enqueues a signal and returns a completed task, so the hub
            // callback never waits on the slower version check.
            await _iotHubConnector.OnDesiredPropertyChanged<DesiredVersionSettings>(new Func<Task>(() => {
                Log.Debug("Received information about desired version");
                _versionChangesToProcess.Enqueue(new object());
                return Task.FromResult(true);
            })).ConfigureAwait(false);

            //Direct method call may never be called
            await _iotHubConnector.RegisterDeviceMethodHandler("UpdateFox", async payload => {
                Log.Debug("Received new version for update");
                // A body of the literal text "null" is treated like a missing body and answered
                // with 400.
                if (payload != null && payload.Body != null && payload.Body != "null")
                {
                    string SaS = null;
                    string hash = null;

                    //parse DirectMethodCall parameters into local vars
                    dynamic operationObject;
                    // SaS and Hash are read as members of the top-level JSON object; a member that
                    // is absent reads as null and produces the matching 400 response below.
                    operationObject = JsonConvert.DeserializeObject(payload.Body);
                    if (operationObject.SaS != null)
                    {
                        SaS = operationObject.SaS;
                    }
                    else
                    {
                        string result = "{\"result\":\"Missing parameter SaS\"}";
                        return new MethodResponse(Encoding.UTF8.GetBytes(result), 400);
                    }

                    if (operationObject.Hash != null)
                    {
                        hash = operationObject.Hash;
                    }
                    else
                    {
                        string result = "{\"result\":\"Missing parameter Hash\"}";
                        return new MethodResponse(Encoding.UTF8.GetBytes(result), 400);
                    }

                    //perform the update (call UpdateFoxWithSaSPackage async)
                    if (await UpdateFoxWithSaSPackage(SaS, hash))
                    {
                        // A result of 200 means the installer process was launched, not that
                        // installation finished; later progress arrives only through the reported
                        // Status.
                        string result = "{\"result\":\"Fox updated successfully\"}";
                        return new MethodResponse(Encoding.UTF8.GetBytes(result), 200);
                    }
                    else
                    {
                        // Any stage failure maps to 500; the stage-specific message is in the
                        // reported Status written by ReportError.
                        string result = "{\"result\":\"Update Fox failed.\"}";
                        return new MethodResponse(Encoding.UTF8.GetBytes(result), 500);
                    }
                }
                else
                {
                    string result = "{\"result\":\"Missing parameters\"}";
                    return new MethodResponse(Encoding.UTF8.GetBytes(result), 400);
                }
            });
        }

        /**
         * Updates using a SaS link payload received from IOTHub
         */
        private async Task<Boolean> UpdateFoxWithSaSPackage(String SaS, String hash)
        {

            bool returnVal = false;      //returnVal - True: Update in progress; the installation process can continue
                                         //            False: Update aborted;  the installation process is stopping

            var desiredVersion = await _iotHubConnector.GetDesiredProperties<DesiredVersionSettings>().ConfigureAwait(false);
            // The version recorded as InstallingVersion, and later used for the folder name and
            // the installer argument, comes from the desired property rather than from the
            // UpdateFox payload.
            var reportedVersion = await _iotHubConnector.GetReportedProperties<ReportedVersionSettings>().ConfigureAwait(false);
            Log.Info("Desired version: '" + desiredVersion.Version + "', reported version: '" + reportedVersion.Version + "'");

            //prepare SetDesiredVersion event
            reportedVersion.InstallingVersion = desiredVersion.Version;

            //report status
            await ReportStatus(reportedVersion, $"Starting update process").ConfigureAwait(false);

            //download fox
            string downloadedPackagePath;
            // Each stage has its own try block, so the reported error names the stage that failed
            // and no later stage runs.
            try
            {
                downloadedPackagePath = await DownloadSaSPackage(SaS, reportedVersion);
            }
            catch (Exception ex)
            {
                await ReportError(reportedVersion, "Package download failed: " + ex.Message).ConfigureAwait(false);
                return false;
            }


            //check hash of downloaded package
            try
            {
                // check hash of downloaded file
                SHA256 sha256 = SHA256.Create();
                // The computed hash is lowercase hex, and both strings are uppercased before
                // comparison, so "ab01…" and "AB01…" match; Hash must be 64 hex digits with no
                // separators.
                using (FileStream fileStream = File.OpenRead(downloadedPackagePath))
                {
                    // The whole package is copied into memory and rewound to position 0 before
                    // hashing, so the hash covers every byte from the start.
                    MemoryStream ms = new MemoryStream();

                    fileStream.CopyTo(ms);
                    ms.Position = 0;
                    if (!(BytesToString(sha256.ComputeHash(ms)).ToUpper().Equals(hash.ToUpper())))
                    {
                        throw new Exception("Downloaded package hash differs from UpdateFox parameter Hash!");
                    }
                }

            }
            catch (Exception ex)
            {
                await ReportError(reportedVersion, "Package hash check failed: " + ex.Message).ConfigureAwait(false);
                return false;
            }

            string packageFolderPath;
            try
            {
                // Decompress the downloaded package into a standard directory
                packageFolderPath = await DecompressPackage(downloadedPackagePath, desiredVersion, reportedVersion).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                await ReportError(reportedVersion, "Package decompression failed: " + ex.Message).ConfigureAwait(false);
                return false;
            }

            // The config copy runs before the installer starts; if the copy throws, the installer
            // is never launched.
            try
            {
                // Ensure that the TORMEVEL.Installation package will file with a successful installation.
                UpdatePackageFolderSettingsFiles(packageFolderPath);

                // Starting the installation process in a separate PowerShell script and ensure that state
                // is being reported
                await StartInstallationProcess(packageFolderPath, desiredVersion.Version, reportedVersion).ConfigureAwait(false);
                // This becomes true as soon as the installer has started; the installer's stderr
                // lines or the five-minute timer set the Status later.
                returnVal = true;
            }
            catch (Exception ex)
            {
                await ReportError(reportedVersion, "Failed starting installation process: " + ex.Message).ConfigureAwait(false);
                return false;
            }
        
            return returnVal;
        }

        //HELPER
        static string BytesToString(byte[] bytes)
        {
            // Each byte becomes two lowercase hex digits with no separator, e.g. {0xAB, 0x01}
            // gives "ab01", so a 32-byte SHA-256 yields 64 characters.
            string result = "";
            foreach (byte b in bytes) result += b.ToString("x2");
            return result;
        }

        private async Task<string> DownloadSaSPackage(string sas, ReportedVersionSettings reportedVersion)
        {
            ReportStatus(reportedVersion, "Downloading Package");

            // GetTempFileName creates an empty file, which is why the download below can use
            // FileMode.Open.
            string tempPackageFileName = Path.GetTempFileName();
            // Only the part before the first '?' is logged; the full string, query included, is
            // used as the blob address.
            var sasLocation = sas?.Split('?')[0];
            Log.Info("Downloading package from SaS=" + sasLocation + " to " + tempPackageFileName);

            // The blob is addressed entirely by the SaS URI, so no account credentials are
            // supplied here.
            CloudBlockBlob blob = new CloudBlockBlob(new Uri(sas));
            try
            {
                blob.DownloadToFile(tempPackageFileName, FileMode.Open);
            }
            catch (Exception ex)
            {
                Log.Error(String.Format("Failed downloading package from SaS={0}! {1}", sasLocation, ex));
                // The exception is rethrown so UpdateFoxWithSaSPackage reports "Package download
                // failed" and stops.
                throw;
            }

            Log.Info($"Package successfully downloaded to {tempPackageFileName}");


            return tempPackageFileName;
        }

        /// <summary>
        /// Clearing InstallingVersion and Status means that after a restart the in-progress check
        /// in CheckForVersionChanges no longer blocks new requests; if the setting is empty or
        /// missing, nothing is reported.
        /// </summary>
        private async Task UpdateReportedVersion()
        {
            var installedVersion = ConfigurationManager.AppSettings["TORMEVEL.Version"];
            if (!string.IsNullOrWhiteSpace(installedVersion))
            {
                var reportedVersion = await _iotHubConnector.GetReportedProperties<ReportedVersionSettings>().ConfigureAwait(false);
                reportedVersion.InstallingVersion = "";
                reportedVersion.Status = "";
                reportedVersion.Version = installedVersion;
                Log.Info($"Installed TORMEVEL version is set to be '{installedVersion}'");

                await _iotHubConnector.SetReportedProperties(reportedVersion).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The queue is polled once a second; a failed check is logged and the loop continues, and
        /// it never exits.
        /// </summary>
        private async Task ProcessQueuedVersionChanges()
        {
            while (true)
            {
                while (_versionChangesToProcess.Count > 0)
                {
                    // The signal is removed before it is handled, so a failing check is not
                    // retried for that signal.
                    _versionChangesToProcess.Dequeue();
                    try
                    {
                        await CheckForVersionChanges().ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Failed handling version update. Error message: " + ex.Message);
                    }
                }
                await Task.Delay(1000).ConfigureAwait(false);
            }
        }

        private async Task CheckForVersionChanges()
        {
            // The branches below are tested in order, and the first match decides: empty desired
            // version, DoNotUpdate, equal versions, an install already in progress, then a request
            // for the package.
            var desiredVersion = await _iotHubConnector.GetDesiredProperties<DesiredVersionSettings>().ConfigureAwait(false);
            var reportedVersion = await _iotHubConnector.GetReportedProperties<ReportedVersionSettings>().ConfigureAwait(false);
            Log.Info("Desired version: '" + desiredVersion.Version + "', reported version: '" + reportedVersion.Version + "'");

            // If the desired version differs from the reported version, start the update process
            if (string.IsNullOrEmpty(desiredVersion.Version))
            {
                Log.Info("Desired version is not set, ignoring desired version.");
            }
            else if (desiredVersion.Version.ToLower().Equals("donotupdate"))
            {
                // The match ignores case, so "DONOTUPDATE" and "DoNotUpdate" both disable updates.
                Log.Info("Desired version is DoNotUpdate, ignoring desired version.");
            }
            else if (IsVersionsTheSame(desiredVersion.Version, reportedVersion.Version))
            {
                Log.Info("The reported version is already the same as the desired version. No update needed.");
            }
            else if (!string.IsNullOrEmpty(reportedVersion.InstallingVersion) && reportedVersion.Status?.StartsWith("Error:") != true)
            {
                // A request is blocked while InstallingVersion is set and Status does not start
                // with "Error:"; a null Status also blocks, while an "Error:" status from
                // ReportError lets a retry through.
                Log.Warn($"An installation of version '{reportedVersion.InstallingVersion}' is already in process and in status '{reportedVersion.Status}'. Ignoring this installation request.");
            }
            else if (desiredVersion.Version != reportedVersion.Version)
            {
                // InstallingVersion is set and reported before the event is sent, so a signal
                // arriving in the meantime falls into the in-progress branch above.
                reportedVersion.InstallingVersion = desiredVersion.Version;
                await ReportStatus(reportedVersion, $"Sending SendKioskUpdatePackage message to IoTHub and requesting version {reportedVersion.InstallingVersion}. Waiting for response (UpdateFox)").ConfigureAwait(false);

                Log.Info("Sending SendKioskUpdatePackage message to IoTHub and waiting for direct method call (UpdateFox)");

                try
                {
                    // The event asks the back end to answer with the UpdateFox direct method;
                    // MessageId and CorrelationId each get a fresh GUID, and RequestedVersion
                    // carries the desired version.
                    await _iotHubConnector.SendEvent(new EventMessage()
                    {
                        MessageId = "SendKioskUpdatePackage-" + Guid.NewGuid().ToString(),
                        CorrelationId = Guid.NewGuid().ToString(),
                        Properties = new Dictionary<string, string>()
                        {
                            ["MessageType"] = "SendKioskUpdatePackage",
                            ["RequestedVersion"] = desiredVersion.Version
                        },
                        UserId = "Kiosk-" + _iotHubConnector.DeviceId
                    }).ToObservable().Timeout(TimeSpan.FromSeconds(5));
                }
                catch (TimeoutException)
                {
                    Log.Info("Timed-out waiting for response from message 'SendKioskUpdatePackage'.");
                }
            }
            else
            {
                Log.Info("The reported version is already the same as the desired version. No update needed.");
            }
        }

        /// <summary>
        /// Dots are treated like underscores, so "1.2.3" equals "1_2_3"; the comparison is
        /// otherwise ordinal and case-sensitive, and a null reported version throws here, which the
        /// loop in ProcessQueuedVersionChanges logs.
        /// </summary>
        private bool IsVersionsTheSame(string desiredVersion, string reportedVersion)
        {
            desiredVersion = desiredVersion.Replace('.', '_');
            reportedVersion = reportedVersion.Replace('.', '_');
            return desiredVersion.Equals(reportedVersion);
        }

        /// <summary>
        /// The passed object is changed and then sent in full, so InstallingVersion and Version set
        /// by the caller travel with every status update.
        /// </summary>
        private async Task ReportStatus(ReportedVersionSettings reportedVersion, String status)
        {
            Log.Debug(status);
            reportedVersion.Status = status;
            await _iotHubConnector.SetReportedProperties(reportedVersion).ConfigureAwait(false);
        }

        /// <summary>
        /// The "Error: " prefix is what CheckForVersionChanges looks for when deciding whether a
        /// new installation may start.
        /// </summary>
        private async Task ReportError(ReportedVersionSettings reportedVersion, String statusMessage)
        {
            Log.Error(statusMessage);
            reportedVersion.Status = $"Error: {statusMessage}";
            await _iotHubConnector.SetReportedProperties(reportedVersion).ConfigureAwait(false);
        }

        private async Task StartInstallationProcess(string packageFolderPath, string targetVersion, ReportedVersionSettings reportedVersion)
        {
            await ReportStatus(reportedVersion, "Starting installation process").ConfigureAwait(false);

            // Ensure execution policy is set, in order for the installation script to run
            using (PowerShell PowerShellInstance = PowerShell.Create())
            {
                string stmt = "Set-ExecutionPolicy -Scope Process -ExecutionPolicy Unrestricted; Get-ExecutionPolicy";
                PowerShellInstance.AddScript(stmt);
                PowerShellInstance.Invoke();
            }

            // Start the installation file
            var p = new Process();

            // let the shell handle redirects
            p.StartInfo.FileName = "powershell.exe";

            // build up the command line; make sure that quotations are escaped
            p.StartInfo.Arguments =
                $"-File \"{Path.Combine(packageFolderPath, @"TORMEVEL.Installation\TORMEVEL.Installation.ps1")}\"" +
                @" -InstallationTargetFolder C:\FO\Installed" +
                $" -Version \"{targetVersion.Replace("\"", "\"\"")}\"" +
                @" -RestartAfterInstallation -ErrorAction Stop -Verbose";

            // UseShellExecute must be false for standard output and error to be redirected.
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.RedirectStandardOutput = true;

            // Every stderr line becomes an error status, so any stderr output marks the attempt as
            // failed and lets a later request start a new installation.
            p.ErrorDataReceived += (o, e) => { ReportError(reportedVersion, e.Data); };
            p.OutputDataReceived += (o, e) => { Log.Info("Standard output from TORMEVEL.Installation: " + e.Data); };

            // The method returns once the process has started; it does not wait for exit.
            p.Start();

            // Start async the read of the output and error stream
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();

            // After 300000 ms (5 × 60 × 1000) the status is set to an error; the installer runs
            // with -RestartAfterInstallation, so this report is reached only if this process is
            // still running then.
            _ = Task.Factory.StartNew(async () => {
                await Task.Delay(5 * 60 * 1000).ConfigureAwait(false);
                await ReportError(reportedVersion, "Service has not been shut down").ConfigureAwait(false);
            });
        }

        /// <summary>
        /// The running TORMEVEL.exe.config overwrites the one inside the package's TORMEVEL folder;
        /// File.Copy throws if that folder is missing, and the caller then reports the failure.
        /// </summary>
        private void UpdatePackageFolderSettingsFiles(string packageFolderPath)
        {
            var currentExecutingPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

            //Copy TORMEVEL.exe.config
            var configFile = Path.Combine(currentExecutingPath, @"TORMEVEL.exe.config");
            var newConfigFile = Path.Combine(packageFolderPath, @"TORMEVEL\TORMEVEL.exe.config");
            System.IO.File.Copy(configFile, newConfigFile, true);
        }

        private async Task<string> DecompressPackage(string downloadedPackagePath, DesiredVersionSettings desiredVersion, ReportedVersionSettings reportedVersion)
        {
            await ReportStatus(reportedVersion, "Decompressing package").ConfigureAwait(false);

            // The target folder is named from InstallingVersion, e.g. "2.1.0" gives
            // C:\FO\Package\2_1_0.
            var targetDecompressFolder = Path.Combine(@"C:\FO\Package", FixVersionToFolderName(reportedVersion.InstallingVersion));
            Log.Info($"Decompressing package from '{downloadedPackagePath}' into '{targetDecompressFolder}'");

            // ExtractToDirectory fails when a file already exists, so any earlier extraction of
            // the same version is deleted first.
            if (System.IO.Directory.Exists(targetDecompressFolder))
                System.IO.Directory.Delete(targetDecompressFolder, true);

            System.IO.Compression.ZipFile.ExtractToDirectory(downloadedPackagePath, targetDecompressFolder);            
            return targetDecompressFolder;
        }

        private string FixVersionToFolderName(string installingVersion)
        {
            // Every character other than a letter, digit or hyphen becomes an underscore, e.g.
            // "1.4.0 beta-2" gives "1_4_0_beta-2".
            return Regex.Replace(installingVersion, @"[^a-zA-Z0-9-]", "_");
        }

        
        //legacy method used to download the package from a webserver using a package link
        private async Task<string> DownloadPackage(DesiredVersionSettings desiredVersion, ReportedVersionSettings reportedVersion)
        {
            await ReportStatus(reportedVersion, "Downloading Package").ConfigureAwait(false);

            Log.Info("Downloading package from " + desiredVersion.PackageUri);
            var tempPackageFileName = Path.GetTempFileName();

            if (desiredVersion.PackageUri?.StartsWith("file:///") == true)
            {
                System.IO.File.Copy(desiredVersion.PackageUri.Substring("file:///".Length), tempPackageFileName, true);
            }
            else
            {
                // Download the file
                var client = new HttpClient();
                // Any other PackageUri is fetched over HTTP and streamed into the temp file
                // created above.
                var source = await client.GetStreamAsync(desiredVersion.PackageUri).ConfigureAwait(false);
                using (var destination = System.IO.File.OpenWrite(tempPackageFileName))
                {
                    await source.CopyToAsync(destination).ConfigureAwait(false);
                    await destination.FlushAsync().ConfigureAwait(false);
                    source.Dispose();
                }
                client.Dispose();
            }

            return tempPackageFileName;
        }
    }
}
