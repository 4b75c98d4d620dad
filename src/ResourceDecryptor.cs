using System;
using System.IO;

namespace AmsServer
{
    /// <summary>
    /// The decryptor of the program's hidden resources. Its key schedule is not part of these sources,
    /// so it declares the call and decodes nothing.
    /// </summary>
    internal static class ResourceDecryptor
    {
        internal static byte[] Decrypt(long key, Stream stream)
        {
            throw new NotSupportedException("Hidden resources cannot be decrypted by this build.");
        }
    }
}
