/*
 * Keeps the local ChipDNAServer Windows service in step with ChipDnaSettings delivered as IoT Hub
 * desired properties. StartListeningForConfigurationChanges registers a callback. On each change,
 * the callback compares the desired and reported settings ids. If they differ, or the config file
 * is missing, it stops the service, writes chipdna.config.xml into the service executable's folder
 * (found via the WMI PathName), and reports the settings back. In every successful pass it then
 * starts the service if it is not running and polls until it runs.
 */
namespace TORMEVEL.PaymentHandlers.ChipDNA
{
    using log4net;

    using System;
    using System.IO;
    using System.Linq;
    using System.Management;
    using System.ServiceProcess;
    using System.Threading.Tasks;
    using System.Xml.Serialization;

    using TORMEVEL.IoTHub;
    using TORMEVEL.Contracts;

    public class ChipDnaServerServiceManager
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ChipDnaServerServiceManager));

        /// <summary>
        /// Source of both desired and reported ChipDnaSettings, and the place the applied settings
        /// are reported back to.
        /// </summary>
        private IIoTHubConnector _iotHubConnector;

        private object _startChipDnaServerServiceLockObject = new object();

        public ChipDnaServerServiceManager(IIoTHubConnector iotHubConnector)
        {
            this._iotHubConnector = iotHubConnector;
        }

        /// <summary>
        /// Nothing reacts to settings changes until this is called; every later change runs
        /// RestartChipDnaServerIfSettingsHaveChanged.
        /// </summary>
        public void StartListeningForConfigurationChanges()
        {
            Log.Info("Starting to listen for ChipDNA Server settings");

            this._iotHubConnector.OnDesiredPropertyChanged<ChipDnaSettings>(this.RestartChipDnaServerIfSettingsHaveChanged);
        }

        private void StopChipDnaServerService()
        {
            ServiceController chipDnaServerService = this.GetChipDnaService();

            // Only a Running service is stopped; a null service, or any other status such as
            // StartPending, leaves it untouched.
            if (chipDnaServerService != null && chipDnaServerService.Status == ServiceControllerStatus.Running)
            {
                Log.Info("Stopping ChipDNA Server service");

                // Stop() only requests the stop and does not wait, so wait until the service has
                // stopped before the config file is rewritten.
                chipDnaServerService.Stop();
                // If the service is not Stopped within 30 seconds this throws, the caller logs and
                // rethrows, and the config file is not rewritten.
                chipDnaServerService.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            }
        }

        /// <summary>
        /// Recomputed on every access, so each use runs a fresh WMI query. For example, a PathName
        /// of C:\Svc\server.exe gives C:\Svc\chipdna.config.xml.
        /// </summary>
        private string ChipDnaServerConfigFilePath
        {
            get
            {
                return Path.Combine(this.ChipDnaServerFolderPath, "chipdna.config.xml");
            }
        }

        private string ChipDnaServerFolderPath
        {
            get
            {
                // When the WMI object is not found, the property value is null, and
                // Path.GetDirectoryName of null is null.
                return Path.GetDirectoryName(this.GetWmiObjectProperty<string>(this.GetChipDnaServiceWmiObject(), "PathName"));
            }
        }

        /// <summary>
        /// Returns default(T) for a missing object; otherwise it casts the raw WMI value directly,
        /// which throws if the stored type differs from T.
        /// </summary>
        private T GetWmiObjectProperty<T>(ManagementObject obj, string propertyName)
        {
            if (obj == null)
            {
                return default(T);
            }
            return (T)obj[propertyName];
        }

        private async Task RestartChipDnaServerIfSettingsHaveChanged()
        {
            try
            {
                // Desired holds what the hub wants applied; reported holds the last settings this
                // method saved and reported.
                ChipDnaSettings chipDnaConfig = await this._iotHubConnector.GetDesiredProperties<ChipDnaSettings>();
                ChipDnaSettings currentChipDnaConfig = await this._iotHubConnector.GetReportedProperties<ChipDnaSettings>();

                Log.Info("Received desired ChipDNA Server configuration. Desired settings id: '" + chipDnaConfig.SettingsId + "', reported settings id: '" + currentChipDnaConfig.SettingsId + "'");

                // For example, desired id "B" and reported id "A" rewrites the file; equal ids
                // with the file present skip straight to starting the service.
                if (currentChipDnaConfig.SettingsId != chipDnaConfig.SettingsId || !File.Exists(this.ChipDnaServerConfigFilePath))
                {
                    Log.Info("Saving new settings and restarting ChipDNA Server");

                    // Stopped first so the service is not running while its config file is deleted
                    // and recreated.
                    this.StopChipDnaServerService();

                    // update new terminal data
                    this.SaveNewChipDnaServerConfig(chipDnaConfig);

                    // Reported only after the file is written, so if stopping or saving throws,
                    // the reported id stays old and the next change retries the rewrite.
                    await this._iotHubConnector.SetReportedProperties(chipDnaConfig);
                }
                // Runs even when nothing changed, so a stopped service is brought back up on every
                // received change.
                await this.StartChipDnaServerService();
            }
            catch (Exception ex)
            {
                Log.Error("Error occured while handling desired ChipDNA Server settings", ex);
                // Rethrown after logging, so the failure also reaches whatever invoked the
                // callback.
                throw;
            }
        }

        private async Task StartChipDnaServerService()
        {
            ServiceController chipDnaServerService = this.GetChipDnaService();

            // A missing service, or one already Running, means nothing to do.
            if (chipDnaServerService != null && chipDnaServerService.Status != ServiceControllerStatus.Running)
            {
                Log.Info("Starting ChipDNAServer");

                chipDnaServerService.Start();

                // With 10 attempts the loop waits at most about 10 seconds (one second per pass)
                // before the final status check.
                var recheckAttempts = 10;
                // ServiceController caches Status, so Refresh is needed before each read to see
                // the live state.
                chipDnaServerService.Refresh();
                while (recheckAttempts-- > 0 && chipDnaServerService.Status != ServiceControllerStatus.Running)
                {
                    Log.Info("Waiting for ChipDNAServer to start");
                    
                    await Task.Delay(1000);
                    chipDnaServerService.Refresh();
                }
                // A service that fails to start is only logged, not thrown, so the caller's pass
                // still completes.
                if (chipDnaServerService.Status != ServiceControllerStatus.Running)
                {
                    Log.Error("Could not start ChipDNAServer");
                }
                else
                {
                    Log.Info("ChipDNAServer started");
                }
            }
        }

        private ServiceController GetChipDnaService()
        {
            // Exact, case-sensitive match on ServiceName; a null result is logged and returned,
            // and callers treat it as nothing to stop or start.
            var result = ServiceController.GetServices().SingleOrDefault(s => s.ServiceName == "ChipDNAServer");

            if (result == null)
            {
                Log.Error("Could not find ChipDNAServer service");
            }

            return result;
        }

        private ManagementObject GetChipDnaServiceWmiObject()
        {
            // Win32_Service is used here because it exposes PathName, the executable path that the
            // config folder is derived from.
            ManagementObjectSearcher wmiSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_Service where name = 'ChipDNAServer'");
            ManagementObject result = wmiSearcher.Get().OfType<ManagementObject>().FirstOrDefault();

            if (result == null)
            {
                Log.Error("Could not find the ChipDNAServer service WMI object");
            }

            return result;
        }

        private void SaveNewChipDnaServerConfig(ChipDnaSettings configuration)
        {
            ChipDnaServerConfigurationType chipDnaServerConfiguration = this.GetChipDnaServerConfiguration(configuration);

            // The root element name ChipDnaServerConfiguration and the version attribute come from
            // the attributes on ChipDnaServerConfigurationType.
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(ChipDnaServerConfigurationType));

            if (File.Exists(this.ChipDnaServerConfigFilePath))
            {
                // Any existing file is removed, so the new file holds only this serialized
                // configuration.
                File.Delete(this.ChipDnaServerConfigFilePath);
            }

            using (FileStream fileStream = File.Create(this.ChipDnaServerConfigFilePath))
            {
                xmlSerializer.Serialize(fileStream, chipDnaServerConfiguration);
            }

        }

        private ChipDnaServerConfigurationType GetChipDnaServerConfiguration(ChipDnaSettings configuration)
        {
            ChipDnaServerConfigurationType chipDnaServerConfiguration = new ChipDnaServerConfigurationType
            {
                ApplicationIdentifier = configuration.ApplicationIdentifier,
                MachineName = "localhost",
                Socket = "127.0.0.1:1869",
                Terminals = new TerminalConfigurationType[]
                            {
                                new TerminalConfigurationType
                                {
                                    // Terminal, Terminal.PaymentDevice and TmsServer must be
                                    // non-null, or building the configuration throws a
                                    // NullReferenceException.
                                    TerminalId = configuration.Terminal.TerminalId,
                                    TransactionKey = configuration.Terminal.TransactionKey,
                                    PaymentDevices = new PaymentDeviceConfigurationType[]
                                                     {
                                                        new PaymentDeviceConfigurationType
                                                        {
                                                            Baudrate = configuration.Terminal.PaymentDevice.BaudRate,
                                                            Databits = "8",
                                                            Id = configuration.Terminal.PaymentDevice.Id,
                                                            Model = configuration.Terminal.PaymentDevice.Model,
                                                            Parity = "none",
                                                            Port = configuration.Terminal.PaymentDevice.Port,
                                                            Protocol = configuration.Terminal.PaymentDevice.Protocol,
                                                            StandbyMessage = configuration.Terminal.PaymentDevice.StandbyMessage,
                                                            Stopbits = "1"
                                                        }
                                                     }
                                }
                            },
                Tms = new TmsCollectionConfigurationType()
                {
                    Servers = new TmsServerConfigurationType[]
                    {
                        new TmsServerConfigurationType()
                        {
                            // Timeout is copied as an int, while the payment device fields such as
                            // Baudrate are copied as strings.
                            Timeout = configuration.TmsServer.Timeout,
                            Url = configuration.TmsServer.Url
                        }
                    }
                },
                version = "1.0.0"
            };

            return chipDnaServerConfiguration;
        }
    }
}
