/*
 * Reads a three-part dot-separated token. The RSA signature over the first two parts is checked
 * against a fixed public key, then two header fields must match expected values, and the decoded
 * payload is returned as a dictionary. GetString and GetLong read typed values from that
 * dictionary, returning a default when a value is missing or has the wrong type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Strings;

namespace App.Controls
{
    internal static class SignedPayloadReader
    {
        private static readonly JavaScriptSerializer serializer = new JavaScriptSerializer();

        public static Dictionary<string, object> ReadSignedPayload(string token)
        {
            // A null token becomes empty, which splits into a single part and throws.
            string[] parts = (token ?? string.Empty).Split('.');
            if (parts.Length != 3)
            {
                throw new InvalidDataException(StringTable.abm());
            }

            // The signature is verified before the header or payload JSON is parsed. Any mismatch
            // throws CryptographicException.
            byte[] signature = DecodeBase64Url(parts[2]);
            byte[] signedBytes = Encoding.ASCII.GetBytes(parts[0] + StringTable.GetString62() + parts[1]);
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(new RSAParameters
                {
                    Modulus = DecodeBase64Url(StringTable.abN()),
                    Exponent = DecodeBase64Url(StringTable.abn())
                });
                if (!rsa.VerifyData(signedBytes, CryptoConfig.MapNameToOID(StringTable.abO()), signature))
                {
                    throw new CryptographicException(StringTable.abo());
                }
            }

            Dictionary<string, object> header = serializer.DeserializeObject(Encoding.UTF8.GetString(DecodeBase64Url(parts[0]))) as Dictionary<string, object>;
            // Missing or non-string header values read as empty, so they fail the comparison.
            if (header == null || GetString(header, StringTable.abP()) != StringTable.abp() ||
                GetString(header, StringTable.abQ()) != StringTable.abq())
            {
                throw new InvalidDataException(StringTable.abR());
            }

            Dictionary<string, object> payload = serializer.DeserializeObject(Encoding.UTF8.GetString(DecodeBase64Url(parts[1]))) as Dictionary<string, object>;
            if (payload == null)
            {
                throw new InvalidDataException(StringTable.abr());
            }
            return payload;
        }

        public static string GetString(IDictionary<string, object> payload, string key)
        {
            object value;
            return payload != null && payload.TryGetValue(key, out value) && value is string ? (string)value : string.Empty;
        }

        public static long GetLong(IDictionary<string, object> payload, string key)
        {
            object value;
            // Integer values are widened to long. A missing key, a null value or any other type,
            // such as a fractional number, gives 0.
            if (payload == null || !payload.TryGetValue(key, out value) || value == null)
            {
                return 0L;
            }
            if (value is int)
            {
                return (int)value;
            }
            return value is long ? (long)value : 0L;
        }

        private static byte[] DecodeBase64Url(string value)
        {
            string padded = (value ?? string.Empty).Replace('-', '+').Replace('_', '/');
            // Restores standard Base64 characters and appends a string-table suffix when the
            // length mod 4 is 2 or 3. For example, a 22-character value gets the case-2 suffix. A
            // remainder of 1 has no suffix and makes FromBase64String throw FormatException.
            switch (padded.Length % 4)
            {
                case 2:
                    padded += StringTable.abS();
                    break;
                case 3:
                    padded += StringTable.gQ();
                    break;
            }
            return Convert.FromBase64String(padded);
        }
    }
}
