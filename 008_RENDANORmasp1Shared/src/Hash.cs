/*
 * Each call creates and disposes its own MD5 hasher and shares no state with other calls; the
 * 16-byte digest becomes 32 characters, two per byte.
 */
using System.Security.Cryptography;
using System.Text;

namespace RENDANOR.masp1.Shared
{
    public static class Hash
    {
        /// <summary>
        /// MD5 of the data as upper-case hex text.
        /// </summary>
        public static string CalculateMd5(byte[] data)
        {
            using (var md5 = MD5.Create())
            {
                var text = new StringBuilder();
                foreach (var b in md5.ComputeHash(data))
                    text.Append(b.ToString("X2"));
                return text.ToString();
            }
        }
    }
}
