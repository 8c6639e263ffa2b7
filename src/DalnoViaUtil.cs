/*
 * Helpers shared by the API and payment code: a short GUID-based id, the current Unix time in
 * seconds, a SHA-256 hex digest, and a payment verification hash. That hash joins a password and
 * the field values in ordinal key order with "|" and digests them, as the API agent does when
 * signing requests.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Specialized;
using System.Linq;

namespace BrisaRel
{
    public class DalnoViaUtil
    {
        public static string Uniqid(string prefix, bool more_entropy)
        {
            if (string.IsNullOrEmpty(prefix))
            {
                prefix = string.Empty;
            }

            if (!more_entropy)
            {
                // The prefix counts toward the fixed length, so a prefix of 13 or more characters
                // leaves no GUID part.
                return (prefix + Guid.NewGuid().ToString()).Substring(0, 13);
            }

            return (prefix + Guid.NewGuid().ToString() + Guid.NewGuid().ToString()).Substring(0, 23);
        }

        public static Int32 Time()
        {
            return (Int32)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
        }


        // Function to get the hash in SHA256
        public static string GetHashSha256(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            SHA256Managed sha256 = new SHA256Managed();

            byte[] hash = sha256.ComputeHash(bytes);
            string hashString = string.Empty;

            foreach (byte x in hash)
            {
                // Two lowercase hex digits per byte, 64 characters in all for SHA-256's 32 bytes.
                hashString += String.Format("{0:x2}", x);
            }
            return hashString;
        }

        public static string GetSciPaymentVerifyHash(string storePass, NameValueCollection fields)
        {
            // Keys are re-sorted ordinally, and for a key with several values the
            // NameValueCollection indexer joins them with commas.
            SortedDictionary<string, string> data = new SortedDictionary<string, string>(
                fields.AllKeys.ToDictionary(k => k, k => fields[k]), StringComparer.Ordinal);

            return DalnoViaUtil.GetHashSha256(storePass + "|" + string.Join("|", (from x in data select x.Value).ToArray()));
        }
    }
}
