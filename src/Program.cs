/*
 * Builds a short-lived login token, signs it with a local RSA key pair and encrypts the signed
 * token for a second party's RSA public key. Main assembles the claims and gets the issue time
 * from GetTime. It then turns the key-pair JSON Web Key (JWK) into an RSA object through
 * ConvertJWKToRSA and signs the claims with RS256. Last, it builds a public-only RSA key from the
 * second JWK and wraps the signed compact string in a JWE, so the signature is nested inside the
 * encryption.
 */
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
        /// <summary>
        /// JWK holding the modulus, public exponent and private CRT values; ConvertJWKToRSA reads
        /// only p, q, d, e, qi, dp, dq and n, so kty and kid have no effect here.
        /// </summary>
        private static string PUBLIC_AND_PRIVATE_KEY = @"
            {
                ""p"":""81VRznSp7AmIoSML8mVlii1TN7YF6b-DRobR4uz74iBSzXMpa8Mru1pazMBSJplpx1MgPwE_4IEgSfs8K67EJSmEKz2keQFmd2vvAvfS0tn8Dqe7abrBSOvQclqitcldC3dojabGH3d4ACppo1sOXLTbLIN1AVmpb4ya-5ykcbs"",
                ""kty"":""RSA"",
                ""q"":""1X6aU5KuE3R7yGKmGtqY4KUOKTY0-p0kdhpvzzScyROjAi4BGTQsdEHQ2P-ZE0hewFO70E5jI6sw-Otq0E6b-bmSTcLrpHgdfR0FTrf-gcS9FKKnS1Dev0JL8fWmN_mrjytOiixypu3moEAZ19jieoy83sfhjfqQcaqVFK61iCM"",
                ""d"":""IdlB_-7IHWnP1vuxZ78ft5Ym0G6SpJsxxjRfgcW2_uVHDRCJoY6gv6Hs9FdRGWF4LpIXJU6E7DsH7JQTlsgY51TbbzVBFcBNe7gQW2ZbhDsogz6kthAdhVkpPSkhQvlQqeUk07BcJKi7ZqJDuDNQyVFS9NrNuw_JWo7N-dF1f3ewrhMEPgVt3YWCP6LxxvLoZTyhOFGvAOlP4AwhrfnngAZSVsBEoJL8vSGmYju24Erz0Km73KV8tmdRKD82_4G6C8URHzB2_CAqITDDWX3QwIfum_oGc40HoDUr9WV9bKEB8MZ6TmsYp9yftCSsHo7Cz0epORoUh9dmlJZALamZNw"",
                ""e"":""AQAB"",
                ""kid"":""RPA"",
                ""qi"":""VgZBt0UoMSvBs-QgMsTMltZ4UO6OaHvkqRpTwVXeRN39sNzMxpRsOxo2iCspqt0fzDjkzNpQa_akdPmk2il-KjskvVhPDBJK71Q-SogOas0n2p--X8244qfxTtREvYDcq5bRLHP39sdAoj0W1kHieuIyJuSp6LvH96VuHlnHZrk"",
                ""dp"":""1yYHEP6CB5teXOs58vbIUuZEgCvHCqg0kDVAet6Cz6s4y0MZyphkoGEBi6w4dryKlJzhFBQswHorbH5g81axQxJ0NC9qrzsXuFuMlxk8JQZsISEZSiDAKZOnWJTe7NDAHhVUMnrVDpl5VtwpTzCBgGLAr5kD6U-3ylON7Q7RL2U"",
                ""dq"":""C_jEeKlB_69JfawiemEFr5sx1xfGEsObFtBWsrzVieUDAA1KXHpzf7VtG64BjHZDce-AGac7ofVokpzI6ZNu5asFTD0A78EYjjqBYK-qouZAYBba4LtRMlJqZdALmRn0B9w61D630yqGAzh0-oib8plPwgJdYJPLY8RYBcfiQBc"",
                ""n"":""yu5Tv836pEeMtKPMa1D1BYkRBvngt40GFiJNKuVzGtUVkJaY_uTIeA8wYJWhqbdGbqi5XgGHD4mBddqavxyNM1bvmMmACoYlolasgxEm8nfZplt-yvzvI0XKExhCgtpenawzrkwJQDL1z04S9N2ED3V2U5NCBoXAzSZ6PG4ZGl50hvY-1ZtS33V7u8wCW5vPTXINNkD9CR3s4WxzpC4jHbVZKCE4KUyH5pqR4FUankx4-5bPzBFZe__xGfiXkH8CzuFVWnsE4yX7haNcsBFE2BFe3YEOVJjPvDjBcGn32Ki351pkgbkQR9Jr1gB75i049ZyZXoBpdZiPJRrLSh3kkQ""
            }";

        /// <summary>
        /// Only n and e are read from this JWK; its alg and use entries are not consulted.
        /// </summary>
        private static string PUBLIC_KEY_TORBEVIO = @"
                {
                    ""alg"": ""RS256"",
                    ""kty"":""RSA"",
                    ""use"":""enc"",
                    ""n"":""qoKEIt6YOTtiT4Er3cbD88ogSOOWoGNAOmHlLACIlet5lHqv_rUMlZ06v_FoVq3yz_qYznKwl8ve5G4eyHKv7xD6JYC4ma_5vfTbhq4LcjONSu7QmK1KckYim3zU-QF1N6hMm5LO7m5Rw-yDur43uI8Ka0TfmEeVma7XsC-_OXOfAXxlJ9L6l-avK6teGHWS3i7vanEcUCKIxSn0n651qKhIigrew-MqeGa2as20pN29Wwk-Zd3N4hBRlO6m57WU1deLr0g4vGmxBaiAWnJ6h8XbRIG1p12hfw2Lv17Y8OWdkwOcb4K0dTKHk2-PJZPjXsDsbSUXDdrwgbRUQHu8gQ"",
                    ""e"":""AQAB""
                }";

        /// <summary>
        /// Used twice: as the jti prefix and as the origen claim.
        /// </summary>
        private static string ORIGEN = "{ORIGIN_DATA_HERE}";
        private static string USER = "{USER_DATA_HERE}";
        private static string PASSWORD = "{PASS_DATA_HERE}";

        static void Main(string[] args)
        {
            // GetTime gives milliseconds, and integer division truncates to whole seconds, e.g.
            // 1700000000999 ms becomes 1700000000 s.
            long time = GetTime() / 1000;

            // jti joins ORIGEN with a fresh GUID so each run gets a distinct id; exp is iat plus
            // 600 seconds, a ten-minute lifetime.
            var payload = new Dictionary<string, object>()
            {
                    { "jti", ORIGEN + "_" + Guid.NewGuid().ToString()},
                    { "iat", time },
                    { "exp", time + (10 * 60) },
                    { "login",  USER},
                    { "password", PASSWORD},
                    { "origen", ORIGEN}
            };


            var privateAndPublicRSA = ConvertJWKToRSA(PUBLIC_AND_PRIVATE_KEY);

            // Signing needs the private parts imported by ConvertJWKToRSA; the result is a compact
            // JWS string.
            string token = Jose.JWT.Encode(payload, privateAndPublicRSA, JwsAlgorithm.RS256);

            Debug.WriteLine("Signed token: " + token);

            JavaScriptSerializer jSerializer = new JavaScriptSerializer();

            // Parsed into a flat string map, so "n" and "e" can be read directly as Base64url
            // text.
            IDictionary<string, string> jsonArrayTORBEVIO = jSerializer.Deserialize<IDictionary<string, string>>(PUBLIC_KEY_TORBEVIO);
            
            byte[] modulus = Jose.Base64Url.Decode(jsonArrayTORBEVIO["n"]);
            byte[] exponent = Jose.Base64Url.Decode(jsonArrayTORBEVIO["e"]);

            // Modulus and exponent alone make a public key, which is all RSA-OAEP encryption
            // needs.
            RSA rsaPublicKey = RSA.Create();
            RSAParameters rsaPublicKeyParameters = new RSAParameters
            {
                Modulus = modulus,
                Exponent = exponent
            };

            rsaPublicKey.ImportParameters(rsaPublicKeyParameters);

            // The signed token becomes the JWE plaintext: RSA-OAEP wraps a random content key and
            // A128GCM encrypts the token with it, so the recipient decrypts first and then checks
            // the signature.
            string tokenSEC = Jose.JWT.Encode(token, rsaPublicKey, JweAlgorithm.RSA_OAEP, JweEncryption.A128GCM);

            Debug.WriteLine("Encrypted token: " + tokenSEC);

        }

        private static long GetTime()
        {
            long toReturn = default(long);
            // This DateTime has Unspecified kind and subtraction ignores kind, so Now must be
            // turned to UTC first for the difference to be true Unix time.
            DateTime Jan1st1970 = new DateTime(1970, 1, 1);

            TimeSpan totalTime = DateTime.Now.ToUniversalTime() - Jan1st1970;
            // Adding 0.5 before the cast, which truncates, rounds to the nearest millisecond, e.g.
            // 1234.6 becomes 1235.
            toReturn = (long)(totalTime.TotalMilliseconds + 0.5);

            return toReturn;
        }

        /// <summary>
        /// Reads the Base64url JWK members into RSAParameters; a missing member makes the
        /// dictionary indexer throw before any key is created.
        /// </summary>
        private static RSA ConvertJWKToRSA(string privateKey)
        {
            JavaScriptSerializer jSerializer = new JavaScriptSerializer();

            IDictionary<string, string> jsonArray = jSerializer.Deserialize<IDictionary<string, string>>(privateKey);

            byte[] p = Jose.Base64Url.Decode(jsonArray["p"]);
            byte[] q = Jose.Base64Url.Decode(jsonArray["q"]);
            byte[] d = Jose.Base64Url.Decode(jsonArray["d"]);
            byte[] e = Jose.Base64Url.Decode(jsonArray["e"]);
            // The JWK name qi is the CRT coefficient that RSAParameters calls InverseQ.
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
