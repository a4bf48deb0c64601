using System;
using System.Security.Cryptography;
using System.Text;
using Umbraco.Cms.Core.Cache;

namespace Solroren.ContentSecurityPolicy.Services
{
    public class NonceService : INonceService
    {
        private readonly AppCaches _appCaches;

        public NonceService(AppCaches appCaches)
        {
            _appCaches = appCaches;
        }

        public string CspNonce()
        {
            // Request cache returns the same value for every call within one request, so headers
            // and page markup share one nonce; each new request gets a fresh one.
            return (string) _appCaches.RequestCache.Get("cspNonce", () => ToHex(GetRandomSalt(32)));
        }

        /// <summary>
        ///     Creates a random crypto key
        /// </summary>
        /// <param name="size">Key size</param>
        /// <returns>key</returns>
        private string GetRandomSalt(int size)
        {
            // 32 random bytes become a 44-character Base64 string.
            using var cryptoProvider = new RNGCryptoServiceProvider();
            var array = new byte[size];
            cryptoProvider.GetBytes(array);
            return Convert.ToBase64String(array);
        }

        /// <summary>
        /// Writes the string's UTF-8 bytes as hex, two characters per byte, so 44 Base64 characters
        /// give an 88-character nonce.
        /// </summary>
        private string ToHex(string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value);
            var builder = new StringBuilder();

            foreach (var b in bytes)
            {
                builder.Append(b.ToString("x2"));
            }

            return builder.ToString();
        }
    }
}
