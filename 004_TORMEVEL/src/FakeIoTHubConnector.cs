/*
 * Serves IoT Hub connector calls from local application configuration and memory, without
 * contacting a hub. Each GetDesiredPropertyValue call reads the AppSettings entries again and
 * builds the settings object that matches the requested property name. Reported properties are
 * kept only in an in-memory dictionary, which SetReportedPropertyValue writes and
 * GetReportedPropertyValue reads. OnDesiredPropertyChanged runs its handler once after a delay
 * rather than when anything changes.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Threading.Tasks;
using TORMEVEL.Contracts;
using TORMEVEL.IoTHub;
using Microsoft.Azure.Devices.Client;
using Microsoft.Azure.Storage.Blob;

namespace TORMEVEL
{
    public class FakeIoTHubConnector : IIoTHubConnector
    {
        /// <summary>
        /// Read from AppSettings on every access, so it is null when the key is missing.
        /// </summary>
        public string DeviceId => ConfigurationManager.AppSettings["TORMEVEL.FakeSettings.DeviceId"];
        /// <summary>
        /// Fixed at Connected whatever the configuration holds.
        /// </summary>
        public IoTHubConnectorStatus Status => IoTHubConnectorStatus.Connected;

        /// <summary>
        /// Releases nothing, since the only state is the in-memory reported-property dictionary.
        /// </summary>
        public void Dispose()
        {
        }

        public string GetAdHocSasUrlForBlob(string blob, SharedAccessBlobPermissions permission, int sasMinutesValid)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Builds a fresh object from the current AppSettings on each call and returns it as a
        /// completed Task of object, so the caller casts it to the type that matches the name; for
        /// example, "Version" yields a DesiredVersionSettings. Names are compared case-sensitively,
        /// and an unmatched name reaches the throw at the end.
        /// </summary>
        public Task<object> GetDesiredPropertyValue(string propertyName)
        {
            switch (propertyName)
            {
                case "Settings":
                    // String fields stay null when their key is absent. The two bool flags fall
                    // back to true when the value is missing or bool.TryParse rejects it, so
                    // "False" gives false but "no" or "0" gives true. StoreId falls back to 547
                    // when the value is missing or not an integer, so "12" gives 12 and "12a"
                    // gives 547.
                    var desiredKioskSettings = new DesiredKioskSettings
                    {
                        BaseUrl = ConfigurationManager.AppSettings["TORMEVEL.FakeSettings.BaseUrl"]
                        , IsKioskUrl = bool.TryParse(ConfigurationManager.AppSettings["TORMEVEL.FakeSettings.IsKioskUrl"],out var outIsKioskUrl)
                            ? outIsKioskUrl
                            : true
                        , CultureCode = ConfigurationManager.AppSettings["TORMEVEL.FakeSettings.CultureCode"]
                        , CountryCode = ConfigurationManager.AppSettings["TORMEVEL.FakeSettings.CountryCode"]
                        , KioskId = ConfigurationManager.AppSettings["TORMEVEL.FakeSettings.KioskId"]
                        , PinpadName = ConfigurationManager.AppSettings["TORMEVEL.FakeSettings.PinpadName"]
                        , PrinterName = ConfigurationManager.AppSettings["TORMEVEL.FakeSettings.PrinterName"]
                        , SettingsId = ConfigurationManager.AppSettings["TORMEVEL.FakeSettings.SettingsId"]
                        , SetUseSocketFlag = bool.TryParse(ConfigurationManager.AppSettings["TORMEVEL.FakeSettings.SetUseSocketFlag"], out var outSetUseSocketFlag)
                            ? outSetUseSocketFlag
                            : true
                        , Status = ConfigurationManager.AppSettings["TORMEVEL.FakeSettings.Status"]
                        , StoreId = int.TryParse(ConfigurationManager.AppSettings["TORMEVEL.FakeSettings.StoreId"], out var outStoreId)
                                    ? outStoreId
                                    : 547
                        , Vendor = ConfigurationManager.AppSettings["TORMEVEL.FakeSettings.Vendor"]
                        , ProofCookieValue = ConfigurationManager.AppSettings["TORMEVEL.FakeSettings.ProofCookieValue"]
                        , InstrumentationKey = ConfigurationManager.AppSettings["TORMEVEL.FakeSettings.InstrumentationKey"]
                        , MonitorsJson = ConfigurationManager.AppSettings["TORMEVEL.FakeSettings.MonitorsJson"]
                        , FOServicesUrl = ConfigurationManager.AppSettings["TORMEVEL.FakeSettings.FOServicesUrl"]
                        , FOServicesToken = ConfigurationManager.AppSettings["TORMEVEL.FakeSettings.FOServicesToken"]
                    };

                    // Task.FromResult hands back an already completed task, and the cast fits the
                    // interface's Task of object return type.
                    return Task.FromResult(desiredKioskSettings as object);

                case "ChipDna":

                    // The Terminal, PaymentDevice and TmsServer objects are always created, so
                    // none of them is null even when every key is absent. BaudRate and Port stay
                    // strings exactly as configured, and only TmsServer.Timeout is parsed, falling
                    // back to 45000 when it is missing or not an integer.
                    var chipDnaSettings = new ChipDnaSettings()
                    {
                        ApplicationIdentifier = ConfigurationManager.AppSettings["TORMEVEL.FakeChipDnaSettings.ApplicationIdentifier"],                       
                        SettingsId = ConfigurationManager.AppSettings["TORMEVEL.FakeChipDnaSettings.SettingsId"],
                        Terminal = new ChipDnaSettings.TerminalSettings()
                        {
                            TerminalId = ConfigurationManager.AppSettings["TORMEVEL.FakeChipDnaSettings.Terminal.TerminalId"],
                            TransactionKey = ConfigurationManager.AppSettings["TORMEVEL.FakeChipDnaSettings.Terminal.TransactionKey"],
                            PaymentDevice = new ChipDnaSettings.PaymentDeviceSettings()
                            {
                                BaudRate = ConfigurationManager.AppSettings["TORMEVEL.FakeChipDnaSettings.Terminal.PaymentDevice.BaudRate"],
                                Id = ConfigurationManager.AppSettings["TORMEVEL.FakeChipDnaSettings.Terminal.PaymentDevice.Id"],
                                Model = ConfigurationManager.AppSettings["TORMEVEL.FakeChipDnaSettings.Terminal.PaymentDevice.Model"],
                                Port = ConfigurationManager.AppSettings["TORMEVEL.FakeChipDnaSettings.Terminal.PaymentDevice.Port"],
                                Protocol = ConfigurationManager.AppSettings["TORMEVEL.FakeChipDnaSettings.Terminal.PaymentDevice.Protocol"],
                                StandbyMessage = ConfigurationManager.AppSettings["TORMEVEL.FakeChipDnaSettings.Terminal.PaymentDevice.StandbyMessage"],
                            }
                        },
                        TmsServer = new ChipDnaSettings.TmsServerSettings()
                        {
                            Url = ConfigurationManager.AppSettings["TORMEVEL.FakeChipDnaSettings.TmsServer.Url"],
                            Timeout = int.TryParse(ConfigurationManager.AppSettings["TORMEVEL.FakeChipDnaSettings.TmsServer.Timeout"], out var outTimeout) ? outTimeout : 45000
                        }
                    };

                    return Task.FromResult(chipDnaSettings as object);
                case "Version":
                    // Only the package URI and the version are supplied, and both are null when
                    // unconfigured.
                    var desiredVersionSettings = new DesiredVersionSettings
                    {
                        PackageUri = ConfigurationManager.AppSettings["TORMEVEL.FakeDesiredVersionSettings.PackageUri"],
                        Version = ConfigurationManager.AppSettings["TORMEVEL.FakeDesiredVersionSettings.Version"],
                    };

                    return Task.FromResult(desiredVersionSettings as object);

                case "DesiredRenvidexSettings":
                    // Interval becomes 0 only when the key is absent. A value that is present but
                    // empty or non-numeric makes long.Parse throw a FormatException out of this
                    // call instead of falling back.
                    var desiredRENVIDEXSettings = new DesiredRenvidexSettings()
                    {
                        Monitor = new MainMonitor()
                        {
                            Name = ConfigurationManager.AppSettings["TORMEVEL.FakeRenvidexSettings.Monitor.Name"],
                            Interval = ConfigurationManager.AppSettings["TORMEVEL.FakeRenvidexSettings.Monitor.Interval"] == null ? 0L : long.Parse(ConfigurationManager.AppSettings["TORMEVEL.FakeRenvidexSettings.Monitor.Interval"]),
                            ChildMonitorsJson = ConfigurationManager.AppSettings["TORMEVEL.FakeRenvidexSettings.Monitor.ChildMonitorsJson"]
                        }
                    };

                    return Task.FromResult(desiredRENVIDEXSettings as object);
            }

            // Reached for any name outside the four cases above, including null. Because the
            // method is not async, the exception is thrown directly rather than returned as a
            // faulted task.
            throw new Exception($"The fake IoTHubConnector does getting desired property value for the property named '{propertyName}'");
        }
        
        /// <summary>
        /// Returns whatever SetReportedPropertyValue last stored under the name, or a new empty
        /// anonymous object when nothing was stored, so an unknown name never yields null.
        /// </summary>
        public Task<object> GetReportedPropertyValue(string propertyName)
        {
            if (_reportedProperties.ContainsKey(propertyName))
            {
                return Task.FromResult(_reportedProperties[propertyName]);
            }
            return Task.FromResult(new { } as object);
        }

        /// <summary>
        /// Ignores propertyName and schedules the handler to run once, about two seconds later, on
        /// a pool thread. The returned task is already complete, so the caller is not held up, and
        /// no later change is ever signalled.
        /// </summary>
        public Task<IDisposable> OnDesiredPropertyChanged(string propertyName, Func<Task> onDesiredPropertyChangedHandler)
        {
            // The task from the async lambda is neither awaited nor stored, so an exception thrown
            // by the handler never reaches the caller.
            Task.Factory.StartNew(async () => 
            {
                await Task.Delay(2000);
                await onDesiredPropertyChangedHandler.Invoke();
            });

            // Disposing this result does nothing, so it cannot cancel the scheduled call.
            return Task.FromResult<IDisposable>(new NoopDisposable());
        }

        /// <summary>
        /// Completes immediately, because desired values are read from configuration on every
        /// request and there is nothing to reload.
        /// </summary>
        public Task RefreshProperties()
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// The handler is dropped without being stored, so this class never invokes registered
        /// methods.
        /// </summary>
        public Task RegisterDeviceMethodHandler(string methodName, Func<C2DMethodCallData, Task<MethodResponse>> onMethodCalled)
        {
            return Task.FromResult(true);
        }

        public Task Reinitialize()
        {
            throw new NotImplementedException();
        }

        public Task SendContent(byte[] content, string blobName)
        {
            throw new NotImplementedException();
        }

        public Task SendEvent(EventMessage message)
        {
            throw new NotImplementedException();
        }

        public Task SendFile(string filePath, string blobName)
        {
            throw new NotImplementedException();
        }

        public void SetConnectionStatusChangesHandlerFunction(Action<IoTHubConnectorStatus> action)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Overwrites any earlier value under the same name. The generic value is stored as object,
        /// which is how GetReportedPropertyValue returns it.
        /// </summary>
        public Task SetReportedPropertyValue<T>(string propertyName, T propertyValue)
        {
            _reportedProperties[propertyName] = propertyValue;

            return Task.FromResult(true);
        }
        /// <summary>
        /// Holds reported properties only for the lifetime of this instance, and nothing is
        /// persisted or sent, so the values are lost when the connector is recreated.
        /// </summary>
        private Dictionary<string, object> _reportedProperties = new Dictionary<string, object>();

        /// <summary>
        /// Meets the IDisposable return of OnDesiredPropertyChanged without holding any
        /// subscription to release.
        /// </summary>
        private class NoopDisposable : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }
}
