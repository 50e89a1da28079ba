/*
 * Tests a console program reached only through reflection, which signs login claims with RS256 and
 * then encrypts the signed token for a recipient RSA key. Main's Debug output is captured, and
 * each claim is checked against the program's private static fields.
 */
using Jose;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using Xunit;

namespace JWTSignAndEncrypt
{
    public class ProgramTests
    {
        /// <summary>
        /// Resolved by assembly-qualified name, so private members can be reached without a
        /// compile-time reference to the program's types.
        /// </summary>
        private static readonly Type program = Type.GetType("JWTSignAndEncrypt.Program, JWTSignAndEncrypt");

        private static object Call(string name, params object[] arguments)
        {
            // Reflection wraps anything the target throws in a TargetInvocationException, which
            // the key test unwraps.
            return program.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, arguments);
        }

        private static FieldInfo Field(string name)
        {
            return program.GetField(name, BindingFlags.NonPublic | BindingFlags.Static);
        }

        [Fact]
        public void MainSignsTheLoginTokenThenEncryptsItForTheRecipient()
        {
            RSA recipient = new RSACryptoServiceProvider(2048);
            // Swaps in a fresh recipient key whose private half stays in the test, so the
            // encrypted line can be decrypted here.
            Field("PUBLIC_KEY_TORBEVIO").SetValue(null, "{\"n\":\"" + Base64Url.Encode(recipient.ExportParameters(false).Modulus) + "\",\"e\":\"AQAB\"}");
            StringWriter output = new StringWriter();
            Debug.Listeners.Add(new TextWriterTraceListener(output));

            Call("Main", new object[] { new string[0] });

            // Exactly two non-empty lines are expected: the signed token, then its encrypted form.
            string[] lines = output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(2, lines.Length);
            string token = lines[0].Substring("Signed token: ".Length);
            Assert.Equal("Encrypted token: ", lines[1].Substring(0, 17));
            // Decryption must give back the first line exactly, proving the signed token is
            // encrypted unchanged.
            Assert.Equal(token, JWT.Decode(lines[1].Substring(17), recipient));

            RSA signer = (RSA)Call("ConvertJWKToRSA", Field("PUBLIC_AND_PRIVATE_KEY").GetValue(null));
            IDictionary<string, object> claims = JWT.Decode<IDictionary<string, object>>(token, signer, JwsAlgorithm.RS256);
            string origen = (string)Field("ORIGEN").GetValue(null);
            Assert.Equal(Field("USER").GetValue(null), claims["login"]);
            Assert.Equal(Field("PASSWORD").GetValue(null), claims["password"]);
            Assert.Equal(origen, claims["origen"]);
            Assert.StartsWith(origen + "_", (string)claims["jti"]);
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Allows 60 seconds between token creation and this check; exp must then fall nine to
            // ten minutes after now.
            Assert.InRange(Convert.ToInt64(claims["iat"]), now - 60, now);
            Assert.InRange(Convert.ToInt64(claims["exp"]), now + 9 * 60, now + 10 * 60);
        }

        [Fact]
        public void AKeyThatLacksAMemberThrowsBeforeAnyImport()
        {
            // Renaming qi keeps the JSON valid but leaves one member missing, so the lookup fails
            // before any key import.
            string withoutQi = ((string)Field("PUBLIC_AND_PRIVATE_KEY").GetValue(null)).Replace("\"qi\"", "\"qx\"");

            Exception thrown = Assert.Throws<TargetInvocationException>(() => Call("ConvertJWKToRSA", withoutQi));
            Assert.IsType<KeyNotFoundException>(thrown.InnerException);
        }
    }
}
