/*
 * Forwards to the shortid library's Generate, reordering the arguments into its useNumbers,
 * useSpecial, length order.
 */
namespace ZALDAFEN.Services.Core.Tools.Helpers
{
    public static class ShortId
    {
        public static string Generate(int length, bool useNumbers = true, bool useSpecial = false)
        {
            return shortid.ShortId.Generate(useNumbers, useSpecial, length);
        }
    }
}
