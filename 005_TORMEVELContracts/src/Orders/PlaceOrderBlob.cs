using System;

namespace TORMEVEL.Contracts.Orders
{
    /// <summary>
    /// Order payload stored as a blob and named by PlaceOrderCommand.BlobName. Class and
    /// ProductsJson are plain strings whose content this type does not check.
    /// </summary>
    public class PlaceOrderBlob
    {
        public PaymentDetailsBlob PaymentDetails { get; set; }
        public string Class { get; set; }
        public string ProductsJson { get; set; }
        public string KioskDeviceId { get; set; }

        public int StoreId { get; set; }

        /// <summary>
        /// The offset keeps the kiosk's local time zone alongside the instant.
        /// </summary>
        public DateTimeOffset CreatedDate { get; set; }

        /// <summary>
        /// Echoed back in OrderPlacementFailedOptions.OrderReference, so a failure can be matched
        /// to this order.
        /// </summary>
        public string OrderReference { get; set; }

        /// <summary>
        /// The culture (language) the kiosk was set to when order was confirmed in kiosk mode. Example "en-GB"
        /// </summary>
        public string UICultureCode { get; set; }
        /// <summary>
        /// The culture the kiosk is set to when polling for order nr and check nr. Example "en-GB"
        /// </summary>
        public string MenuCultureCode { get; set; }

        /// <summary>
        /// Card payment as reported by the kiosk. Dates stay as strings in whatever format the
        /// kiosk sent, and Amount is decimal so it is not rounded on the way through.
        /// </summary>
        public class PaymentDetailsBlob
        {
            public decimal Amount { get; set; }
            public string MaskedCardNumber { get; set; }
            public string CardIssuer { get; set; }
            public string ExpiryDate { get; set; }
            public string PaymentAuthDateTime { get; set; }
            public string Currency { get; set; }

            public string TransactionReference { get; set; }

        }
    }
}
