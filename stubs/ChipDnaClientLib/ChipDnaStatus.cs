// Stands in for the ChipDNA ClientLib's ChipDnaStatus and its parts: parses the status the ChipDNA Server sends
// for GetStatus, one XML value per part:
//   VERSION_INFORMATION      <VersionInformation><Version Key="ChipDnaServer" Value="1.0.0.0"/>..</VersionInformation>
//   CHIPDNA_STATUS           <ServerStatus ChipDnaServerIssue="None" IsProcessingTransaction="False"/>
//   PAYMENT_DEVICE_STATUS    <PaymentDevices><PaymentDevice ConfiguredDeviceId=".." ConfiguredDeviceModel=".." IsAvailable="True"
//                              ProcessingTransaction="False" AvailabilityError="None" ConfigurationState="Configured">
//                              <AvailabilityErrorInformation><Error Name=".." Value=".."/></AvailabilityErrorInformation>
//                            </PaymentDevice></PaymentDevices>
//   REQUEST_QUEUE_STATUS     <RequestQueueStatus CreditRequestCount="0" .. TotalRequestCount="0"/>
//   TMS_STATUS               <TmsStatus DaysUntilConfigUpdateIsRequired="30" LastConfigUpdateDateTime="20240101120000"/>
//   PAYMENT_PLATFORM_STATUS  <PaymentPlatformStatus MachineLocalDateTime=".." PaymentPlatformLocalDateTime=".."
//                              PaymentPlatformLocalDateTimeFormat="yyyyMMddHHmmss" State="Available"/>
// A part the response leaves out stays null.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Zaltavex.ChipDna
{
    public class ChipDnaStatus
    {
        public List<ParameterTemplate> VersionInfo { get; private set; }
        public ServerStatus ServerStatus { get; private set; }
        public List<PaymentDeviceStatus> PaymentDeviceStatus { get; private set; }
        public RequestQueueStatus RequestQueueStatus { get; private set; }
        public TmsStatus TmsStatus { get; private set; }
        public PaymentPlatformStatus PaymentPlatformStatus { get; private set; }

        public static ChipDnaStatus ParseFromResponse(Response response)
        {
            XElement Part(string key) => response.GetValue(key, out string xml) && !string.IsNullOrEmpty(xml) ? XElement.Parse(xml) : null;

            var status = new ChipDnaStatus();
            var part = Part(ParameterKeys.VERSION_INFORMATION);
            if (part != null)
                status.VersionInfo = part.Elements("Version").Select(e => new ParameterTemplate((string)e.Attribute("Key"), (string)e.Attribute("Value"))).ToList();
            part = Part(ParameterKeys.CHIPDNA_STATUS);
            if (part != null)
                status.ServerStatus = new ServerStatus
                {
                    ChipDnaServerIssue = Enum<ChipDnaServerIssue>(part, "ChipDnaServerIssue"),
                    IsProcessingTransaction = Bool(part, "IsProcessingTransaction")
                };
            part = Part(ParameterKeys.PAYMENT_DEVICE_STATUS);
            if (part != null)
                status.PaymentDeviceStatus = part.Elements("PaymentDevice").Select(e => new PaymentDeviceStatus
                {
                    ConfiguredDeviceId = (string)e.Attribute("ConfiguredDeviceId"),
                    ConfiguredDeviceModel = (string)e.Attribute("ConfiguredDeviceModel"),
                    IsAvailable = Bool(e, "IsAvailable"),
                    ProcessingTransaction = Bool(e, "ProcessingTransaction"),
                    AvailabilityError = Enum<AvailabilityError>(e, "AvailabilityError"),
                    ConfigurationState = Enum<ConfigurationState>(e, "ConfigurationState"),
                    AvailabilityErrorInformation = ParseErrors(e.Element("AvailabilityErrorInformation"))
                }).ToList();
            part = Part(ParameterKeys.REQUEST_QUEUE_STATUS);
            if (part != null)
                status.RequestQueueStatus = new RequestQueueStatus
                {
                    CreditRequestCount = (int)part.Attribute("CreditRequestCount"),
                    CreditConfirmRequestCount = (int)part.Attribute("CreditConfirmRequestCount"),
                    CreditVoidRequestCount = (int)part.Attribute("CreditVoidRequestCount"),
                    DebitRequestCount = (int)part.Attribute("DebitRequestCount"),
                    DebitConfirmRequestCount = (int)part.Attribute("DebitConfirmRequestCount"),
                    DebitVoidRequestCount = (int)part.Attribute("DebitVoidRequestCount"),
                    TotalRequestCount = (int)part.Attribute("TotalRequestCount")
                };
            part = Part(ParameterKeys.TMS_STATUS);
            if (part != null)
                status.TmsStatus = new TmsStatus
                {
                    DaysUntilConfigUpdateIsRequired = (int)part.Attribute("DaysUntilConfigUpdateIsRequired"),
                    LastConfigUpdateDateTime = (string)part.Attribute("LastConfigUpdateDateTime")
                };
            part = Part(ParameterKeys.PAYMENT_PLATFORM_STATUS);
            if (part != null)
                status.PaymentPlatformStatus = new PaymentPlatformStatus
                {
                    MachineLocalDateTime = (string)part.Attribute("MachineLocalDateTime"),
                    PaymentPlatformLocalDateTime = (string)part.Attribute("PaymentPlatformLocalDateTime"),
                    PaymentPlatformLocalDateTimeFormat = (string)part.Attribute("PaymentPlatformLocalDateTimeFormat"),
                    State = Enum<PaymentPlatformState>(part, "State")
                };
            return status;
        }

        /// <summary>Parses an AVAILABILITY_ERROR_INFORMATION value (the AvailabilityErrorInformation element).</summary>
        public static List<PaymentDeviceAvailabilityErrorInformation> ParseFromAvailabilityErrorInformation(string xml) =>
            ParseErrors(XElement.Parse(xml));

        private static List<PaymentDeviceAvailabilityErrorInformation> ParseErrors(XElement element) =>
            element == null
                ? new List<PaymentDeviceAvailabilityErrorInformation>()
                : element.Elements("Error").Select(e => new PaymentDeviceAvailabilityErrorInformation((string)e.Attribute("Name"), (string)e.Attribute("Value"))).ToList();

        private static bool Bool(XElement element, string name) => bool.Parse((string)element.Attribute(name));

        private static T Enum<T>(XElement element, string name) where T : struct => (T)System.Enum.Parse(typeof(T), (string)element.Attribute(name), true);

        public override string ToString()
        {
            var lines = new List<string>();
            if (VersionInfo != null)
                lines.Add("VERSION_INFORMATION: " + string.Concat(VersionInfo));
            if (ServerStatus != null)
                lines.Add("CHIPDNA_STATUS: " + ServerStatus);
            if (PaymentDeviceStatus != null)
                lines.Add("PAYMENT_DEVICE_STATUS: " + string.Concat(PaymentDeviceStatus));
            if (RequestQueueStatus != null)
                lines.Add("REQUEST_QUEUE_STATUS: " + RequestQueueStatus);
            if (TmsStatus != null)
                lines.Add("TMS_STATUS: " + TmsStatus);
            if (PaymentPlatformStatus != null)
                lines.Add("PAYMENT_PLATFORM_STATUS: " + PaymentPlatformStatus);
            return string.Join(Environment.NewLine, lines);
        }
    }

    public class ParameterTemplate
    {
        public ParameterTemplate(string key, string value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; }
        public string Value { get; }

        public override string ToString() => $"[{Key}, {Value}]";
    }

    public enum ChipDnaServerIssue { None, PaymentPlatformUnavailable }

    public class ServerStatus
    {
        public ChipDnaServerIssue ChipDnaServerIssue { get; internal set; }
        public bool IsProcessingTransaction { get; internal set; }

        public override string ToString() => $"[ChipDnaServerIssue, {ChipDnaServerIssue}][IsProcessingTransaction, {IsProcessingTransaction}]";
    }

    public enum AvailabilityError { None, NotConnected }

    public enum ConfigurationState { NotConfigured, Configured }

    public class PaymentDeviceAvailabilityErrorInformation
    {
        public PaymentDeviceAvailabilityErrorInformation(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public string Value { get; }

        public override string ToString() => $"[{Name}, {Value}]";
    }

    public class PaymentDeviceStatus
    {
        public string ConfiguredDeviceId { get; internal set; }
        public string ConfiguredDeviceModel { get; internal set; }
        public bool IsAvailable { get; internal set; }
        public bool ProcessingTransaction { get; internal set; }
        public AvailabilityError AvailabilityError { get; internal set; }
        public ConfigurationState ConfigurationState { get; internal set; }
        public List<PaymentDeviceAvailabilityErrorInformation> AvailabilityErrorInformation { get; internal set; }

        public override string ToString() =>
            $"[ConfiguredDeviceId, {ConfiguredDeviceId}][ConfiguredDeviceModel, {ConfiguredDeviceModel}][IsAvailable, {IsAvailable}]" +
            $"[ProcessingTransaction, {ProcessingTransaction}][AvailabilityError, {AvailabilityError}]" +
            $"[AvailabilityErrorInformation, {string.Concat(AvailabilityErrorInformation)}][ConfigurationState, {ConfigurationState}]";
    }

    public class RequestQueueStatus
    {
        public int CreditRequestCount { get; internal set; }
        public int CreditConfirmRequestCount { get; internal set; }
        public int CreditVoidRequestCount { get; internal set; }
        public int DebitRequestCount { get; internal set; }
        public int DebitConfirmRequestCount { get; internal set; }
        public int DebitVoidRequestCount { get; internal set; }
        public int TotalRequestCount { get; internal set; }

        public override string ToString() =>
            $"[CreditRequestCount, {CreditRequestCount}][CreditConfirmRequestCount, {CreditConfirmRequestCount}][CreditVoidRequestCount, {CreditVoidRequestCount}]" +
            $"[DebitRequestCount, {DebitRequestCount}][DebitConfirmRequestCount, {DebitConfirmRequestCount}][DebitVoidRequestCount, {DebitVoidRequestCount}]" +
            $"[TotalRequestCount, {TotalRequestCount}]";
    }

    public class TmsStatus
    {
        public int DaysUntilConfigUpdateIsRequired { get; internal set; }
        public string LastConfigUpdateDateTime { get; internal set; }

        public override string ToString() => $"[DaysUntilConfigUpdateIsRequired, {DaysUntilConfigUpdateIsRequired}][LastConfigUpdateDateTime, {LastConfigUpdateDateTime}]";
    }

    public enum PaymentPlatformState { Available, Unavailable }

    public class PaymentPlatformStatus
    {
        public string MachineLocalDateTime { get; internal set; }
        public string PaymentPlatformLocalDateTime { get; internal set; }
        public string PaymentPlatformLocalDateTimeFormat { get; internal set; }
        public PaymentPlatformState State { get; internal set; }

        public override string ToString() =>
            $"[MachineLocalDateTime, {MachineLocalDateTime}][PaymentPlatformLocalDateTime, {PaymentPlatformLocalDateTime}]" +
            $"[PaymentPlatformLocalDateTimeFormat, {PaymentPlatformLocalDateTimeFormat}][State, {State}]";
    }
}
