namespace TORMEVEL.Contracts.Messages
{
    /// <summary>
    /// Points a handler at the stored order blob instead of carrying the order itself.
    /// </summary>
    public class PlaceOrderCommand
    {
        /// <summary>
        /// Blob name in Storage Account blob container
        /// </summary>
        public string BlobName { get; set; }
        /// <summary>
        /// Order number as a string, so any leading zeros are kept.
        /// </summary>
        public string OrderNumber { get; set; }

        /// <summary>
        /// When an order is received from a kiosk, then the deviceId of that kiosk should be set in this property
        /// </summary>
        public string SentByDeviceId { get; set; }
    }
}
