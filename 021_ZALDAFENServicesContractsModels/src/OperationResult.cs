/*
 * Carries only a status code for an operation, as a settable property.
 */
namespace ZALDAFEN.Services.Contracts.Models
{
    public class OperationResult
    {
        public OperationStatusCode StatusCode { get; set; }
    }

    
}
