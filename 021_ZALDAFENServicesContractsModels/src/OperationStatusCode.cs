/*
 * This enum has no named members, so values come only from the default 0 or from casts.
 */
namespace ZALDAFEN.Services.Contracts.Models
{
    public enum OperationStatusCode
    {
    }
}
