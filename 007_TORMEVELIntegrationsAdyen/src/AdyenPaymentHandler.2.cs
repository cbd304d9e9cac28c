using System;
using System.Reactive.Linq;
using Adyen;
using Adyen.Security;
using Adyen.Service;
using Adyen.Model.Nexo;
using Adyen.Model.Nexo.Message;
using TORMEVEL.Contracts;
using TORMEVEL.Contracts.Contracts;
using TORMEVEL.Contracts.Monitors;
using TORMEVEL.Contracts.Monitors.MonitorEvent;
using TORMEVEL.Contracts.Monitors.MonitorEvent.Terminal;
using TORMEVEL.PaymentHandlers;
using log4net;
using Newtonsoft.Json;
using TransactionConnector;
using Environment = Adyen.Model.Enum.Environment;
using MonitorEvent = TORMEVEL.Contracts.Monitors.MonitorEvent.MonitorEvent;

namespace TORMEVEL.Integrations.Adyen
{
  /// <summary>
  /// Declared in this namespace, where it is shadowed by the alias to Adyen.Model.Enum.Environment
  /// in files that import it.
  /// </summary>
  public enum Environment
  {
    Test,
    Live,
  }
  /// <summary>
  /// Decides whether requests go to the cloud terminal API or straight to the terminal over the
  /// local network.
  /// </summary>
  public enum EndpointTypeEnum
  {
    Local,
    Cloud
  }
}
