/*
 * Polls a payment terminal through the Adyen Nexo API with diagnosis requests at a fixed interval
 * and publishes its health as monitor events. The constructor turns string settings into either a
 * cloud or a local client configuration. Start builds an observable whose subscriber runs the
 * polling loop. Each pass sends a request, maps the reply to "OK", "OFFLINE" or another status
 * name, and publishes an event when that status changes, followed by a heartbeat. Pause, Resume
 * and Stop steer the loop only through static flags that it reads between polls.
 */
using Adyen;
using Adyen.Model.Nexo;
using Adyen.Model.Nexo.Message;
using Adyen.Security;
using Adyen.Service;
using TORMEVEL.Contracts;
using TORMEVEL.Contracts.Monitors;
using static TORMEVEL.Contracts.Monitors.MonitorEvent;
using static TORMEVEL.Contracts.Monitors.MonitorEvent.Terminal;
using TORMEVEL.Monitor;
using log4net;
using Newtonsoft.Json;
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Environment = Adyen.Model.Enum.Environment;
using MonitorEvent = TORMEVEL.Contracts.Monitors.MonitorEvent;

namespace TORMEVEL.Integrations.Adyen
{
  public class AdyenTerminalMonitor : IMonitor, IDisposable
  {
    private IObservable<IMonitorEvent> events;
    private static readonly ILog Log = LogManager.GetLogger(typeof(AdyenTerminalMonitor));
    public string Name { get; }
    /// <summary>
    /// Static, as are the two flags below, so Pause, Resume and Stop on any instance affect the
    /// polling loops of every instance in the process.
    /// </summary>
    private static bool _locked;
    private static bool _isRequestingStop = false;
    private static bool _isRunning;
    private TORMEVEL.Contracts.DesiredAdyenSettings _adyenSettings;
    private TimeSpan _defaultTimeout = new TimeSpan(0, 2, 10);
    private Action RequestUpdateFunc;
    private string startedString = "started";
    private string _currentStatus;
    private readonly AdyenPaymentHandlerConfiguration _config;
    private Config _adyenConfig;
    private EncryptionCredentialDetails _encryptionCredentialDetails;

    private readonly DesiredKioskSettings _desiredKioskSettings;
    public IObservable<IMonitorEvent> Events => events;

    /// <summary>
    /// Milliseconds between polls; the loop passes it to TimeSpan.FromMilliseconds.
    /// </summary>
    public long Interval => _adyenSettings.TerminalMonitorInterval;

    public AdyenTerminalMonitor(DesiredAdyenSettings adyenSettings,
      DesiredKioskSettings desiredKioskSettings,
      string name = "")
    {
      _adyenSettings = adyenSettings;
      _desiredKioskSettings = desiredKioskSettings;
      Name = name;
      // Any Environment other than "Test" means Live, and any UseEndpointType other than "Local"
      // means Cloud. int.Parse throws if KeyVersion is null or not a whole number, so bad settings
      // make construction fail.
      _config = new AdyenPaymentHandlerConfiguration
      {
        Environment = _adyenSettings.Environment == "Test" ? Environment.Test : Environment.Live,
        UseEndpointType = _adyenSettings.UseEndpointType == "Local" ? EndpointTypeEnum.Local : EndpointTypeEnum.Cloud,
        CloudEndpoint = _adyenSettings.AdyenCloudEndpoint,
        MerchantAccount = _adyenSettings.MerchantAccount,
        XApiKey = _adyenSettings.XApiKey,
        KeyIdentifier = _adyenSettings.KeyIdentifier,
        Password = _adyenSettings.Password,
        KeyVersion = int.Parse(_adyenSettings.KeyVersion)
      };
      // Cloud needs the cloud API endpoint and Local needs the terminal's own address; both share
      // environment, merchant account and API key.
      if (_config.UseEndpointType.Equals(EndpointTypeEnum.Cloud))
      {
        _adyenConfig = new Config
        {
          CloudApiEndPoint = _config.CloudEndpoint,
          Environment = _config.Environment,
          MerchantAccount = _config.MerchantAccount,
          XApiKey = _config.XApiKey
        };
      }
      else if (_config.UseEndpointType.Equals(EndpointTypeEnum.Local))
      {
        _adyenConfig = new Config
        {
          Endpoint = _adyenSettings.TerminalLocalEndpoint,
          Environment = _config.Environment,
          MerchantAccount = _config.MerchantAccount,
          XApiKey = _config.XApiKey
        };
      }
      // Only the local call path passes these credentials, with each request sent straight to the
      // terminal.
      _encryptionCredentialDetails = new EncryptionCredentialDetails
      {
        AdyenCryptoVersion = 1,
        KeyIdentifier = _config.KeyIdentifier,
        Password = _config.Password,
        KeyVersion = _config.KeyVersion,
      };
    }
    /// <summary>
    /// Each request header names the kiosk as the sale system and the configured terminal as the
    /// POI.
    /// </summary>
    private MessageHeader CreateMessageHeader(MessageCategoryType messageCategoryType, string serviceId, string terminalId)
    {
      return new MessageHeader
      {
        MessageClass = MessageClassType.Service,
        MessageCategory = messageCategoryType,
        MessageType = MessageType.Request,
        SaleID = _desiredKioskSettings.KioskId,
        ServiceID = serviceId,
        POIID = terminalId
      };
    }

    public Task Start()
    {
      // A second call finds events already set and returns false without building another loop;
      // Stop does not clear it.
      if (events == null)
      {
        _isRequestingStop = false;
        // Nothing polls until Events is subscribed, and each subscriber runs its own loop.
        events = Observable.Create(async (IObserver<IMonitorEvent> observer) =>
        {
          Log.Info($"AdyenTerminalMonitor {startedString}.");
          startedString = "restarted";
          _isRunning = true;
          while (!_isRequestingStop)
          {
            try
            {
              string POIID = _adyenSettings.POIID;
              // Uses the first ten digits of the current UTC file time as the service ID; e.g.
              // 133500012345678901 gives "1335000123". With 100-nanosecond ticks, that prefix
              // changes once every ten seconds.
              string sServiceId = DateTime.UtcNow.ToFileTimeUtc().ToString().Replace("-", "").Substring(0, 10);
              SaleToPOIRequest saleToPOIRequest = new SaleToPOIRequest()
              {
                MessageHeader = CreateMessageHeader(MessageCategoryType.Diagnosis, sServiceId, POIID),
                MessagePayload = new DiagnosisRequest
                {
                  HostDiagnosisFlag = true
                }
              };
              string jsonSaleToPOIRequest = JsonConvert.SerializeObject(saleToPOIRequest);
              Log.Debug($"Adyen Diagnosis Request: {jsonSaleToPOIRequest}");

              SaleToPOIResponse response = null;
              var client = new Client(_adyenConfig);
              if (_config.UseEndpointType.Equals(EndpointTypeEnum.Cloud))
              {
                response = new PosPaymentCloudApi(client).TerminalApiCloudSync(saleToPOIRequest);
              }
              else if (_config.UseEndpointType.Equals(EndpointTypeEnum.Local))
              {
                response = new PosPaymentLocalApi(client).TerminalApiLocal(saleToPOIRequest, _encryptionCredentialDetails);
              }
              if (response == null)
              {
                throw new AdyenPaymentHandlerException("SaleToPOIResponse is null");
              }
              string jsonCardResponse = JsonConvert.SerializeObject(response);
              Log.Debug($"Adyen Diagnosis Response: {jsonCardResponse}");
              // The cast throws if the terminal answers with another payload type, and the catch
              // below then reports the terminal offline.
              var diagnosisResponse = (DiagnosisResponse)response.MessagePayload;
              string newStatus = "";
              // Without a POIStatus, only the three unreachable or unavailable error conditions
              // count as offline; any other response, including a failed result with a different
              // error condition, is treated as OK.
              if (diagnosisResponse.POIStatus == null)
              {
                Log.Debug($"Adyen Terminal reported: AdditionalResponse={diagnosisResponse.Response.AdditionalResponse}, Result={diagnosisResponse.Response.Result}, ErrorCondition={diagnosisResponse.Response.ErrorCondition}");
                if (diagnosisResponse.Response.ErrorCondition.Equals(ErrorConditionType.UnreachableHost)
                  || diagnosisResponse.Response.ErrorCondition.Equals(ErrorConditionType.UnavailableService)
                  || diagnosisResponse.Response.ErrorCondition.Equals(ErrorConditionType.UnavailableDevice))
                {
                  newStatus = "OFFLINE";
                }
                else
                {
                  newStatus = "OK";
                }

              }
              else if (diagnosisResponse.POIStatus.GlobalStatus == GlobalStatusType.OK
                || diagnosisResponse.POIStatus.GlobalStatus == GlobalStatusType.Busy)
              {
                newStatus = "OK";
              }
              else
              {
                // Other global statuses pass through by their enum name, except Unreachable, which
                // becomes OFFLINE; OK and Busy were already folded into "OK" above.
                newStatus = diagnosisResponse.POIStatus.GlobalStatus.ToString();
                if (diagnosisResponse.POIStatus.GlobalStatus == GlobalStatusType.Unreachable)
                {
                  newStatus = "OFFLINE";
                }
              }

              if (newStatus != null)
              {
                // An event goes out on the first poll, after an error has cleared the status, or
                // when the status string differs from the last one. OFFLINE sets both the Offline
                // and FatalError flags.
                if (_currentStatus == null || StatusChanged(newStatus, _currentStatus))
                {
                  Log.Debug("Terminal status changed");
                  observer.OnNext(new MonitorEvent(nameof(AdyenTerminalMonitor), Name,
                    new Offline(newStatus.Equals("OFFLINE")),
                    new FatalError(newStatus.Equals("OFFLINE")),
                    new CardInserted(false),
                    new ServerConnection(newStatus),
                    new Vendor("Adyen")
                    ));
                }
              }
              _currentStatus = newStatus;
            }
            catch (Exception ex)
            {
              Log.Error($"Exception caught: {ex}");
              // Any failure, such as a null response, a bad cast or a client exception, is
              // reported as offline and fatal with no vendor.
              observer.OnNext(new MonitorEvent(nameof(AdyenTerminalMonitor), Name, new Offline(true),
                new FatalError(true), new CardInserted(false), new ServerConnection("OFFLINE"), new Vendor(null)));
              // Clearing the status forces the next successful poll to publish an event, even if
              // it matches the status from before the error.
              _currentStatus = null;
            }
            finally
            {
              // A heartbeat follows every poll, whether it succeeded or failed.
              observer.OnNext(new MonitorEvent(nameof(AdyenTerminalMonitor), Name, new Heartbeat(Name)));
            }
            // While paused, the loop keeps sleeping one interval at a time without sending
            // requests, until Resume or Stop ends the wait. A pause therefore starts after the
            // delay under way.
            do
            {
              await Task.Delay(TimeSpan.FromMilliseconds(_adyenSettings.TerminalMonitorInterval));
            } while (_locked && !_isRequestingStop);
          }
          _isRunning = false;
        }).Retry();
        return Task.FromResult(true);
      }
      return Task.FromResult(false);
    }

    private static bool StatusChanged(string status, string currentStatus)
    {
      return !status.Equals(currentStatus);
    }

    public Task Pause()
    {
      _locked = true;
      Log.Info("AdyenTerminalMonitor paused.");
      return Task.FromResult(true);
    }

    public Task Resume()
    {
      _locked = false;
      Log.Info("AdyenTerminalMonitor resumed.");
      return Task.FromResult(true);
    }

    public Task Stop()
    {
      Log.Info("AdyenTerminalMonitor stopping...");
      _isRequestingStop = true;
      // Blocks the caller, checking every two seconds, until the loop has exited. Because the loop
      // sees the flag only after its current delay, this can take up to an interval plus two
      // seconds; if no loop is running, it returns at once.
      while (_isRunning)
      {
        Task.Delay(TimeSpan.FromSeconds(2)).Wait();
      }
      Log.Info("AdyenTerminalMonitor stopped.");
      return Task.FromResult(true);
    }

    public void Dispose()
    {
      Log.Debug("AdyenTerminalMonitor disposed.");
    }

    public void SetRequestUpdateFunc(Action requestUpdate)
    {
      RequestUpdateFunc = requestUpdate;
    }

    public Task Reset()
    {
      Log.Info($"{GetType().Name} reset.");
      return Task.FromResult(true);
    }
  }
}
