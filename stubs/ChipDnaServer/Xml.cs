// Stands in for the ChipDNA Server's XML values: receipts, card hashes, status parts, card status and merchant data,
// in the formats the ClientLib stand-in parses (each of its files shows its format).
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace ChipDnaServer
{
    public static class Xml
    {
        public const string MerchantId = "100000001";
        public const string MerchantName = "Stand-in Merchant";
        public const string Currency = "GBP";
        private const string TimeFormat = "yyyyMMddHHmmss";

        public static string Receipt(Transaction t, string copy, string result)
        {
            var amount = (t.Total / 100m).ToString("0.00", CultureInfo.InvariantCulture);
            // The merchant's address, phone number and description are fixed here, whereas the
            // real server prints the configured merchant's details.
            var entries = new[]
            {
                ("ReceiptCopy", "Header", "", copy),
                ("MerchantName", "Header", "", MerchantName),
                ("MerchantStreetAddress", "Text", "", "1 High Street"),
                ("MerchantCityStateZip", "Text", "", "London EC1A 1AA"),
                ("MerchantPhoneNumber", "Text", "Tel", "020 7946 0000"),
                ("MerchantId", "Text", "MID", MerchantId),
                ("TerminalId", "Text", "TID", t.TerminalId),
                ("DateTime", "Text", "Date", t.AuthDateTime.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture)),
                ("TransactionType", "Text", "", t.Type.ToUpperInvariant()),
                ("CardScheme", "Text", "", Transaction.CardScheme),
                ("PanMasked", "Text", "Card", Transaction.PanMasked),
                ("ExpiryDate", "Text", "Expiry", Transaction.ExpiryDate),
                ("MerchandiseDescription", "Text", "", "Goods and services"),
                ("Reference", "Text", "Ref", t.Reference),
                ("TransactionId", "Text", "Trans ID", t.Id),
                ("AuthCode", "Text", "Auth Code", t.AuthCode),
                ("Amount", "Amount", "TOTAL", $"{Currency} {amount}"),
                ("CardholderVerification", "Text", "", t.SignatureRequired ? "SIGNATURE VERIFIED" : "PIN VERIFIED"),
                ("SignatureLineLabel", "Text", "", t.SignatureRequired && copy == "MERCHANT COPY" ? "Cardholder signature" : null),
                ("TransactionResult", "Text", "", result),
                ("RetainMessage", "Footer", "", "Please retain for your records")
            };
            return new XElement("ReceiptData", entries.Where(e => e.Item4 != null).Select((e, i) => new XElement("ReceiptEntry",
                new XAttribute("Id", e.Item1), new XAttribute("Type", e.Item2), new XAttribute("Label", e.Item3),
                new XAttribute("Priority", i + 1), e.Item4))).ToString(SaveOptions.DisableFormatting);
        }

        public static string CardHashes(string pan)
        {
            using (var sha = SHA256.Create())
            {
                var hash = string.Concat(sha.ComputeHash(Encoding.ASCII.GetBytes(pan)).Select(b => b.ToString("X2")));
                return new XElement("CardHashCollection", new XElement("CardHash", new XAttribute("Type", "SHA256"), new XAttribute("Value", hash)))
                    .ToString(SaveOptions.DisableFormatting);
            }
        }

        public static string Versions(Params versions) =>
            new XElement("VersionInformation", versions.Select(v => new XElement("Version", new XAttribute("Key", v.Key), new XAttribute("Value", v.Value))))
                .ToString(SaveOptions.DisableFormatting);

        /// <summary>
        /// This status is fixed apart from the processing flag: it always reports no server issue,
        /// whereas the real server reports its actual condition.
        /// </summary>
        public static string ServerStatus(bool processing) =>
            new XElement("ServerStatus", new XAttribute("ChipDnaServerIssue", "None"), new XAttribute("IsProcessingTransaction", processing))
                .ToString(SaveOptions.DisableFormatting);

        /// <summary>
        /// The device is always reported as available, configured and error-free, whereas the real
        /// server reports the device's actual state.
        /// </summary>
        public static string PaymentDeviceStatus(bool processing) =>
            new XElement("PaymentDevices", new XElement("PaymentDevice",
                new XAttribute("ConfiguredDeviceId", PaymentDevice.DeviceId), new XAttribute("ConfiguredDeviceModel", PaymentDevice.DeviceModel),
                new XAttribute("IsAvailable", "True"), new XAttribute("ProcessingTransaction", processing ? "True" : "False"),
                new XAttribute("AvailabilityError", "None"), new XAttribute("ConfigurationState", "Configured"),
                new XElement("AvailabilityErrorInformation"))).ToString(SaveOptions.DisableFormatting);

        /// <summary>The stand-in's payment platform is always reachable, so its request queue stays empty.</summary>
        public static string RequestQueueStatus() =>
            new XElement("RequestQueueStatus", new[]
            {
                "CreditRequestCount", "CreditConfirmRequestCount", "CreditVoidRequestCount",
                "DebitRequestCount", "DebitConfirmRequestCount", "DebitVoidRequestCount", "TotalRequestCount"
            }.Select(name => new XAttribute(name, 0))).ToString(SaveOptions.DisableFormatting);

        public static string TmsStatus(int daysUntilUpdate, DateTime lastUpdate) =>
            new XElement("TmsStatus", new XAttribute("DaysUntilConfigUpdateIsRequired", daysUntilUpdate),
                new XAttribute("LastConfigUpdateDateTime", lastUpdate.ToString(TimeFormat))).ToString(SaveOptions.DisableFormatting);

        /// <summary>
        /// The platform is always reported as Available, and both times are read from the local
        /// clock.
        /// </summary>
        public static string PaymentPlatformStatus() =>
            new XElement("PaymentPlatformStatus", new XAttribute("MachineLocalDateTime", DateTime.Now.ToString(TimeFormat)),
                new XAttribute("PaymentPlatformLocalDateTime", DateTime.Now.ToString(TimeFormat)),
                new XAttribute("PaymentPlatformLocalDateTimeFormat", TimeFormat), new XAttribute("State", "Available")).ToString(SaveOptions.DisableFormatting);

        public static string CardStatus(bool cardInserted) =>
            new XElement("CardStatus", new XElement("PaymentDevice", new XAttribute("PaymentDeviceId", PaymentDevice.DeviceId),
                new XAttribute("PaymentDeviceModel", PaymentDevice.DeviceModel),
                new XAttribute("CardInsertionStatus", cardInserted ? "Inserted" : "NotInserted"))).ToString(SaveOptions.DisableFormatting);

        public static string MerchantData() =>
            new XElement("MerchantData", new XElement("Merchant", new XAttribute("MerchantId", MerchantId), new XAttribute("MerchantName", MerchantName),
                new XAttribute("CurrencyCode", Currency), new XAttribute("CountryCode", "GB"))).ToString(SaveOptions.DisableFormatting);
    }
}
