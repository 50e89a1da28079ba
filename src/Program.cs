using Jose;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace JWTSignAndEncrypt
{
    class Program
    {
        private static string PUBLIC_AND_PRIVATE_KEY = @"
            {
                ""p"":""DATA HERE"",
                ""kty"":""RSA"",
                ""q"":""DATA HERE"",
                ""d"":""DATA HERE"",
                ""e"":""AQAB"",
                ""kid"":""RPA"",
                ""qi"":""DATA HERE"",
                ""dp"":""DATA HERE"",
                ""dq"":""DATA HERE"",
                ""n"":""DATA HERE""
            }";

        private static string PUBLIC_KEY_TORBEVIO = @"
                {
                    ""alg"": ""RS256"",
                    ""kty"":""RSA"",
                    ""use"":""enc"",
                    ""n"":""DATA HERE"",
                    ""e"":""AQAB""
                }";

        private static string ORIGEN = "{ORIGIN_DATA_HERE}";
        private static string USER = "{USER_DATA_HERE}";
        private static string PASSWORD = "{PASS_DATA_HERE}";

        static void Main(string[] args)
        {
            DateTime time = new DateTime(GetTime() + (10 * 60 * 1000));

            var payload = new Dictionary<string, object>()
            {
                    { "jti", ORIGEN + "_" + Guid.NewGuid().ToString()},
                    { "iat", DateTime.UtcNow.Ticks },
                    { "exp", time.Ticks },
                    { "login",  USER},
                    { "password", PASSWORD},
                    { "origen", ORIGEN}
            };


            var privateAndPublicRSA = ConvertJWKToRSA(PUBLIC_AND_PRIVATE_KEY);

            string token = Jose.JWT.Encode(payload, privateAndPublicRSA, JwsAlgorithm.RS256);

            Debug.WriteLine("Signed token: " + token);

            JavaScriptSerializer jSerializer = new JavaScriptSerializer();

            // Only "n" and "e" are read here, and "alg" and "use" are ignored. Every value must be
            // a JSON string to fit this dictionary type, and a missing name makes the indexer
            // throw KeyNotFoundException.
            IDictionary<string, string> jsonArrayTORBEVIO = jSerializer.Deserialize<IDictionary<string, string>>(PUBLIC_KEY_TORBEVIO);
            
            byte[] modulus = Jose.Base64Url.Decode(jsonArrayTORBEVIO["n"]);
            byte[] exponent = Jose.Base64Url.Decode(jsonArrayTORBEVIO["e"]);

            RSA rsaPublicKey = RSA.Create();
            // Only the public members are set, so this key can encrypt but cannot decrypt.
            RSAParameters rsaPublicKeyParameters = new RSAParameters
            {
                Modulus = modulus,
                Exponent = exponent
            };

            rsaPublicKey.ImportParameters(rsaPublicKeyParameters);

            // The signed compact token is the plaintext of this encryption, so the receiver
            // decrypts first and then checks the signature. Reversing the two steps would sign the
            // ciphertext instead.
            string tokenSEC = Jose.JWT.Encode(token, rsaPublicKey, JweAlgorithm.RSA_OAEP, JweEncryption.A128GCM);

            Debug.WriteLine("Encrypted token: " + tokenSEC);

        }

        private static long GetTime()
        {
            long toReturn = default(long);
            // DateTime subtraction ignores Kind, so this Unspecified epoch can be subtracted from
            // the UTC value directly.
            DateTime Jan1st1970 = new DateTime(1970, 1, 1);

            TimeSpan totalTime = DateTime.Now.ToUniversalTime() - Jan1st1970;
            // Adding 0.5 before the truncating cast rounds to the nearest millisecond, so 1500.6
            // becomes 1501.
            toReturn = (long)(totalTime.TotalMilliseconds + 0.5);

            return toReturn;
        }

        /// <summary>
        /// Every private member must be present in the JWK. A missing name throws
        /// KeyNotFoundException before any import is attempted.
        /// </summary>
        private static RSA ConvertJWKToRSA(string privateKey)
        {
            JavaScriptSerializer jSerializer = new JavaScriptSerializer();

            IDictionary<string, string> jsonArray = jSerializer.Deserialize<IDictionary<string, string>>(privateKey);

            byte[] p = Jose.Base64Url.Decode(jsonArray["p"]);
            byte[] q = Jose.Base64Url.Decode(jsonArray["q"]);
            byte[] d = Jose.Base64Url.Decode(jsonArray["d"]);
            byte[] e = Jose.Base64Url.Decode(jsonArray["e"]);
            byte[] iq = Jose.Base64Url.Decode(jsonArray["qi"]);
            byte[] dq = Jose.Base64Url.Decode(jsonArray["dq"]);
            byte[] dp = Jose.Base64Url.Decode(jsonArray["dp"]);
            byte[] modulus = Jose.Base64Url.Decode(jsonArray["n"]);

            RSA rsaPrivateKey = RSA.Create();
            RSAParameters rsaPrivateAndPublicParameters = new RSAParameters
            {
                P = p,
                Q = q,
                D = d,
                Exponent = e,
                InverseQ = iq,
                DP = dp,
                DQ = dq,
                Modulus = modulus
            };

            rsaPrivateKey.ImportParameters(rsaPrivateAndPublicParameters);

            return rsaPrivateKey;
        }
    }
}
