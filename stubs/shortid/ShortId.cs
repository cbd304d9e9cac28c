// Stands in for the shortid NuGet package (not served): ShortId.Generate, the one member 022 calls.
using System;
using System.Security.Cryptography;

namespace shortid
{
    public static class ShortId
    {
        private const string Letters = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ";
        private const string Numbers = "0123456789";
        private const string Specials = "-_";

        private static readonly RandomNumberGenerator Random = RandomNumberGenerator.Create();

        /// <summary>
        /// A random id of length characters drawn from letters, plus digits and "-" "_" when asked.
        /// </summary>
        public static string Generate(bool useNumbers, bool useSpecial, int length)
        {
            var pool = Letters + (useNumbers ? Numbers : "") + (useSpecial ? Specials : "");
            var bytes = new byte[length * 4];
            Random.GetBytes(bytes);

            var id = new char[length];
            for (var i = 0; i < length; i++)
                id[i] = pool[(int)(BitConverter.ToUInt32(bytes, i * 4) % (uint)pool.Length)];
            return new string(id);
        }
    }
}
