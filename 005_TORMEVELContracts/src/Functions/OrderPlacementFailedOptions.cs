/*
 * Holds an order reference and a failure reason, together with the constant method name
 * OrderPlacementFailed.
 */
namespace TORMEVEL.Contracts.Functions
{
    public class OrderPlacementFailedOptions
    {
        public const string OrderPlacementFailedDeviceMethodName = "OrderPlacementFailed";

        public string OrderReference { get; set; }
        public string FailureReason { get; set; }
    }
}
