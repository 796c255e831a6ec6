/*
 * Builds and checks compact JWT-style tokens signed with RSA over SHA-512. Sign serializes a fixed
 * RS512/JWT header and the payload to JSON, base64url-encodes each, joins them with a dot and
 * signs the UTF-8 bytes of that text with a private key given as a base64 CSP blob. Verify splits
 * a token, compares its header with the same fixed header, checks the signature over the first two
 * segments with a public key blob, and only then deserializes the payload. Both methods share the
 * segment and base64url helpers, so encoding and decoding must stay symmetric.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace Bridge.Licensing.Internal
{
    internal static class JwtCodec
    {
        /// <summary>
        /// Only alg and typ are written or read; any other header fields in a token are ignored on
        /// decode.
        /// </summary>
        private class JwtHeader
        {
            [JsonProperty("alg")]
            public string Algorithm { get; set; }

            [JsonProperty("typ")]
            public string Type { get; set; }
        }

        /// <summary>
        /// privateKey must be a base64 CSP key blob that includes the private key, or SignData
        /// cannot sign.
        /// </summary>
        public static string Sign<T>(T payload, string privateKey)
        {
            JwtHeader header = CreateHeader();
            string encodedHeader = EncodeSegment<JwtHeader>(header);
            string encodedPayload = EncodeSegment<T>(payload);

            // The signature covers exactly this encoded text, the same string Verify rebuilds from
            // a token's first two segments.
            string content = $"{encodedHeader}.{encodedPayload}";
            byte[] contentBytes = GetBytes(content);

            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportCspBlob(Convert.FromBase64String(privateKey));
                // RSACryptoServiceProvider signs with PKCS#1 v1.5 padding over a SHA-512 digest,
                // matching the RS512 name in the header.
                byte[] signature = rsa.SignData(contentBytes, CryptoConfig.CreateFromName("SHA512"));

                string encodedSignature = Base64UrlEncode(signature);
                return $"{content}.{encodedSignature}";
            }
        }

        public static T Verify<T>(string token, string publicKey)
        {
            if (string.IsNullOrEmpty(token)) throw new ArgumentException("Invalid license data", "token");

            string[] parts = token.Split('.');
            // Anything other than header, payload and signature separated by two dots fails here.
            if (parts.Length != 3)
            {
                throw new FormatException("Invalid token or unmatched part count");
            }

            JwtHeader expectedHeader = CreateHeader();

            string encodedHeader = parts[0];
            JwtHeader header = DecodeSegment<JwtHeader>(encodedHeader);
            // The header is checked before any crypto work, so a token naming another algorithm or
            // type is refused before its signature is looked at.
            if (header.Algorithm != expectedHeader.Algorithm || header.Type != expectedHeader.Type)
            {
                throw new InvalidOperationException("Problem with token type, wrong cryptographic algorithm?");
            }

            string encodedPayload = parts[1];
            string encodedSignature = parts[2];
            byte[] signature = Base64UrlDecode(encodedSignature);

            // Rebuilt from the received segments rather than re-encoded, so verification does not
            // depend on JSON formatting matching Sign's output.
            string content = $"{encodedHeader}.{encodedPayload}";
            byte[] contentBytes = GetBytes(content);

            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportCspBlob(Convert.FromBase64String(publicKey));
                bool isValid = rsa.VerifyData(contentBytes, CryptoConfig.CreateFromName("SHA512"), signature);
                if (!isValid)
                {
                    throw new CryptographicException("Token signature mismatch");
                }
            }

            // Deserialized only after the signature passes, so callers never receive data from a
            // token that failed verification.
            T payload = DecodeSegment<T>(encodedPayload);
            return payload;
        }

        private static JwtHeader CreateHeader()
        {
            return new JwtHeader { Algorithm = "RS512", Type = "JWT" };
        }

        private static string EncodeSegment<T>(T value)
        {
            string json = JsonConvert.SerializeObject(value);
            string encoded = Base64UrlEncodeText(json);
            return encoded;
        }

        private static T DecodeSegment<T>(string segment)
        {
            string json = Base64UrlDecodeText(segment);
            T value = JsonConvert.DeserializeObject<T>(json);
            return value;
        }

        private static string Base64UrlEncodeText(string text)
        {
            byte[] bytes = GetBytes(text);
            return Base64UrlEncode(bytes);
        }

        private static string Base64UrlEncode(byte[] bytes)
        {
            string output = Convert.ToBase64String(bytes);
            // Padding is dropped: one byte encodes to AA== and becomes AA.
            output = output.Split('=')[0];
            output = output.Replace('+', '-');
            output = output.Replace('/', '_');
            return output;
        }

        private static string Base64UrlDecodeText(string input)
        {
            byte[] bytes = Base64UrlDecode(input);
            string text = GetString(bytes);
            return text;
        }

        private static byte[] Base64UrlDecode(string input)
        {
            input = input.Replace('-', '+');
            input = input.Replace('_', '/');
            // Restores the padding removed on encode: a remainder of 2 needs ==, 3 needs =, so AA
            // becomes AA==. A remainder of 1 cannot come from encoding whole bytes, so it throws.
            switch (input.Length % 4)
            {
                case 0:
                    break;
                case 2:
                    input += "==";
                    break;
                case 3:
                    input += "=";
                    break;
                default:
                    throw new ArgumentOutOfRangeException("input", "Illegal base64url string!");
            }

            byte[] bytes = Convert.FromBase64String(input);
            return bytes;
        }

        private static byte[] GetBytes(string text)
        {
            // UTF-8 is used both for the signed content and for segment JSON, so encode and decode
            // must agree on it.
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            return bytes;
        }

        private static string GetString(byte[] bytes)
        {
            string text = Encoding.UTF8.GetString(bytes);
            return text;
        }
    }
}
