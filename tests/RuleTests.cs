/*
 * These xUnit tests check three things: the canonical text that EISUtils.Serialize makes from a
 * JSON document, the round trip of PropertiesUtils through its file, and IssuerInfo's lookup of a
 * token library. The properties test writes the real app.properties in the user profile. It keeps
 * the file's bytes and restores and reloads them afterwards, because the PropertiesUtils singleton
 * is shared with the other tests.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace NorleBex.Tests {
    public class RuleTests {
        /// <summary>
        /// This SoftHSM library must exist on disk, since DllFilePath returns an issuer's library
        /// only when the file is there and null otherwise.
        /// </summary>
        private const string TokenLibrary = "/usr/lib/softhsm/libsofthsm2.so";

        // Parses as the server does, so that numbers keep the digits they were written with.
        public static JObject Parse(string json) {
            // DateParseHandling.None keeps date-like strings as plain strings instead of DateTime
            // values.
            return JsonConvert.DeserializeObject<JObject>(json, new JsonSerializerSettings {
                FloatParseHandling = FloatParseHandling.Decimal,
                DateParseHandling = DateParseHandling.None
            });
        }

        [Fact]
        public void SerializeWritesTheCanonicalText() {
            // Single quotes become double quotes after the literal is written, so the name's \'
            // turns into an escaped quote. Names are upper-cased and quoted, and values are quoted
            // with 10.50 kept as written. A nested object gives its name and then its contents. An
            // array repeats its name before each element, as in "LINES""LINES""NO""a".
            JObject document = Parse("{'name':'A \\'q\\'','total':10.50,'issuer':{'id':7},'lines':[{'no':'a'},{'no':'b'}]}".Replace('\'', '"'));
            string expected = "'NAME''A \\'q\\'''TOTAL''10.50''ISSUER''ID''7''LINES''LINES''NO''a''LINES''NO''b'".Replace('\'', '"');
            Assert.Equal(expected, EISUtils.Instance().Serialize(document));
        }

        [Fact]
        public void PropertiesComeBackAfterSaveAndInfoSetsSignerType() {
            string file = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "/app.properties";
            // The file is copied as raw bytes so the finally block can put it back exactly.
            byte[] saved = File.ReadAllBytes(file);
            PropertiesUtils properties = PropertiesUtils.Instance();
            try {
                properties.Info = new IssuerInfo { Issuer = "MCDR 2019", DLLFile = TokenLibrary };
                // Setting Info takes the issuer's library as DllFilePath when that library file
                // exists.
                Assert.Equal(TokenLibrary, properties.DllFilePath);
                properties.DllFilePath = "/opt/token.so";
                properties.Info = IssuerInfo.ESeal(); // no library of its own here: the configured one stays
                Assert.Equal("Egypt Trust Sealing CA", properties.SignerType);
                properties.Port = 8123;
                properties.SilentSign = false;
                properties.Save();

                // The values are scrambled before loading, so the assertion proves they came from
                // the file and not from memory.
                properties.Port = 1;
                properties.SilentSign = true;
                properties.DllFilePath = properties.SignerType = "";
                properties.LoadAndCreatePropertiesFileIfNeeded();
                Assert.Equal((8123, false, "/opt/token.so", "Egypt Trust Sealing CA"),
                    (properties.Port, properties.SilentSign, properties.DllFilePath, properties.SignerType));
            }
            finally {
                File.WriteAllBytes(file, saved);
                // The file is reloaded so the shared singleton matches the restored file again.
                properties.LoadAndCreatePropertiesFileIfNeeded();
            }
        }

        [Fact]
        public void DllFilePathIsTheIssuersLibraryOrNullWhenMissing() {
            Assert.Equal(TokenLibrary, IssuerInfo.DllFilePath(new IssuerInfo { DLLFile = TokenLibrary }));
            Assert.Null(IssuerInfo.DllFilePath(new IssuerInfo { DLLFile = "/nowhere/token.dll" }));
        }
    }
}
