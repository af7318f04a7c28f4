/*
 * Loads an RSA public key embedded in the assembly as XML, refuses it if it carries private
 * parameters, caches it, and uses it to check base64 RSA SHA-256 signatures over UTF-8 text.
 * Verify calls GetPublicKey on every use, so only the first call reads and validates the resource
 * and later calls reuse the cached XML under a lock. Key, decoding and verification failures all
 * become a false result rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace CallaVex
{
    internal static class TrustedUpdateKey
    {
        private const string ResourceName = "JalvalorUpdatePublicKey";
        /// <summary>
        /// CryptoAPI provider type for the RSA and AES provider; both RSACryptoServiceProvider
        /// instances are created with it so that SHA-256 signatures can be checked.
        /// </summary>
        private const int PROV_RSA_AES = 24;
        private static readonly object Sync = new object();
        private static string cachedPublicKey;

        public static string GetPublicKey()
        {
            lock (Sync)
            {
                // The cache is filled only after the key has parsed, so a failed load leaves it
                // empty and the next call tries again.
                if (!string.IsNullOrEmpty(cachedPublicKey))
                {
                    return cachedPublicKey;
                }

                Assembly assembly = Assembly.GetExecutingAssembly();
                using (Stream stream = assembly.GetManifestResourceStream(ResourceName))
                {
                    if (stream == null)
                    {
                        throw new CryptographicException("A raiz de confiança incorporada não foi encontrada.");
                    }

                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true, 4096, false))
                    {
                        string value = reader.ReadToEnd().Trim();
                        // Requires 128 to 16384 characters with the RSAKeyValue, Modulus and
                        // Exponent elements, and throws if any private-key element such as D, P or
                        // InverseQ appears.
                        if (value.Length < 128 || value.Length > 16384 ||
                            value.IndexOf("<RSAKeyValue>", StringComparison.Ordinal) < 0 ||
                            value.IndexOf("<Modulus>", StringComparison.Ordinal) < 0 ||
                            value.IndexOf("<Exponent>", StringComparison.Ordinal) < 0 ||
                            Regex.IsMatch(value, "<(D|P|Q|DP|DQ|InverseQ)>", RegexOptions.CultureInvariant))
                        {
                            throw new CryptographicException("A raiz de confiança incorporada é inválida.");
                        }

                        CspParameters parameters = new CspParameters(PROV_RSA_AES);
                        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(parameters))
                        {
                            rsa.PersistKeyInCsp = false;
                            // Parsing here makes malformed XML throw CryptographicException before
                            // it is cached; PersistKeyInCsp false stops the temporary key from
                            // being kept in the key container after disposal.
                            rsa.FromXmlString(value);
                        }
                        cachedPublicKey = value;
                        return cachedPublicKey;
                    }
                }
            }
        }

        public static bool Verify(string payload, string signatureText)
        {
            byte[] signature;
            try
            {
                // A null signature becomes an empty string, and text that is not valid base64
                // returns false instead of throwing.
                signature = Convert.FromBase64String(signatureText ?? "");
            }
            catch (FormatException)
            {
                return false;
            }

            try
            {
                // A CryptographicException from loading the embedded key or from verifying is
                // caught below, so a missing or invalid key makes every signature fail.
                CspParameters parameters = new CspParameters(PROV_RSA_AES);
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(parameters))
                {
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(GetPublicKey());
                    return rsa.VerifyData(
                        Encoding.UTF8.GetBytes(payload ?? ""),
                        CryptoConfig.MapNameToOID("SHA256"),
                        signature);
                }
            }
            catch (CryptographicException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Plain field container for a full-client manifest; Files starts as an empty list rather than
    /// null.
    /// </summary>
    internal sealed class FullClientManifest
    {
        public int SchemaVersion;
        public string Version;
        public string PackageFile;
        public string PackageUrl;
        public string Sha256;
        public long PackageSize;
        public long ExpandedSize;
        public string FilesSha256;
        public string Signature;
        public List<UpdateManifestFile> Files = new List<UpdateManifestFile>();
    }
}
