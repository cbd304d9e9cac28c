/*
 * Selects how diagnosis requests reach the terminal: the Adyen cloud endpoint or the terminal's
 * own local endpoint.
 */
using System;
using System.Reactive.Linq;
using Adyen;
using Adyen.Security;
using Adyen.Service;
using Adyen.Model.Nexo;
using Adyen.Model.Nexo.Message;
using TORMEVEL.Contracts;
using TORMEVEL.Contracts.Monitors;
using static TORMEVEL.Contracts.Monitors.MonitorEvent;
using static TORMEVEL.Contracts.Monitors.MonitorEvent.Terminal;
using TORMEVEL.PaymentHandlers;
using log4net;
using Newtonsoft.Json;
using TORMEVEL.TransactionConnector;
using Environment = Adyen.Model.Enum.Environment;
using MonitorEvent = TORMEVEL.Contracts.Monitors.MonitorEvent;

namespace TORMEVEL.Integrations.Adyen
{
  public enum EndpointTypeEnum
  {
    /// <summary>
    /// Picked only when the UseEndpointType setting is exactly "Local"; any other value maps to
    /// Cloud.
    /// </summary>
    Local,
    Cloud
  }
}
