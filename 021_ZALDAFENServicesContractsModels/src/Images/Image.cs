/*
 * Image declares no members, so an instance holds no data of its own.
 */
namespace ZALDAFEN.Services.Contracts.Models.Images
{
    public class Image
    {
    }
}
