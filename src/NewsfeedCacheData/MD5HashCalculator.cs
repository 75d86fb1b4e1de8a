/*
 * Hashes a value's Newtonsoft JSON text, encoded as UTF-8, with MD5, giving 16 bytes.
 */
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace NewsfeedCacheData
{
    public static class MD5HashCalculator
    {
        public static byte[] CalcHash(object value)
        {
            return MD5.HashData(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value)));
        }
    }
}
