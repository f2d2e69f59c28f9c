/*
 * Signs JSON documents with the first X.509 certificate found on a PKCS#11 token and returns
 * detached CMS signatures. It also checks HTTP Authorization headers and logs in to the token.
 * ValidRequest decodes a "type:pin" header, picks the issuer info and calls TryToLoginByPin, which
 * stores the PIN. SignDocument refuses to run until that PIN is set, then signs each entry of the
 * request's "documents" array, canonicalising it with SerializeToken and signing it in
 * ValidateTokendeviceAndSignWithCms. One shared instance holds the loaded PKCS#11 library and the
 * loggedIn flag, and synchronized methods keep token calls from overlapping.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Ess;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Swan;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows.Forms;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;
using ContentInfo = System.Security.Cryptography.Pkcs.ContentInfo;
using AlgorithmIdentifier = Org.BouncyCastle.Asn1.X509.AlgorithmIdentifier;
using System.Text;
using Org.BouncyCastle.Utilities;
using EmbedIO;

namespace NorleBex
{
    public class EISUtils
    {
        /// <summary>
        /// Lazily created shared instance. It is only set inside the synchronized Instance()
        /// method, so concurrent first calls still build a single object.
        /// </summary>
        private static EISUtils _instance;
        /// <summary>
        /// Loaded once and reused for the life of the process. It is loaded as single-threaded,
        /// which is why every method that touches it is synchronized on this instance.
        /// </summary>
        private IPkcs11Library pkcs11Library;
        /// <summary>
        /// Set only after TryToLoginByPin has verified a PIN. The signing path reads it to decide
        /// whether to log the session in.
        /// </summary>
        private bool loggedIn = false;

        /// <summary>
        /// Synchronized on a static method locks on the type, which makes the null check and the
        /// assignment atomic.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static EISUtils Instance()
        {
            if (_instance == null)
                _instance = new EISUtils();
            return _instance;
        }

        public IPkcs11Library Pkcs11Library
        {
            get { return pkcs11Library; }
        }
        /// <summary>
        /// Loads the PKCS#11 library only when none is loaded yet. After the first load a different
        /// dllFilePath is ignored.
        /// </summary>
        public void UpdatePkcs11LibraryIfNeeded(string dllFilePath)
        {
            if (pkcs11Library != null)
                return;

            Pkcs11InteropFactories factories = new Pkcs11InteropFactories();
            pkcs11Library = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories
                , dllFilePath, AppType.SingleThreaded);
        }

        /// <summary>
        /// Precondition: a PIN must already be stored by a successful login. Signing runs on the
        /// thread pool so the caller is not blocked by token I/O.
        /// </summary>
        internal static async Task<EISResponse> SignDocument(string json)
        {
            if (string.IsNullOrEmpty(PropertiesUtils.Instance().TokenPin))
            {
                return EISResponse.ErrorResponse("Make Sure That NorleBex is logged in");
            }
            return await Task.Run(() =>
            {
                return Instance().SignWithCMS(json);
            });
        }
        /// <summary>
        /// Shared by validation and signing. With validateOnly true it stops once the token
        /// certificate has been matched in the user store. Because it is synchronized on the
        /// singleton, it cannot overlap with TryToLoginByPin.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private EISResponse ValidateTokendeviceAndSignWithCms(string json, bool validateOnly)
        {
            string dllFilePath = PropertiesUtils.Instance().DllFilePath;
            if (!(new FileInfo(dllFilePath)).Exists)
                return EISResponse.ErrorResponse("File " + dllFilePath + " Not Found");

            UpdatePkcs11LibraryIfNeeded(dllFilePath);
            // If several slots have a token, only the first one is used.
            ISlot slot = pkcs11Library.GetSlotList(SlotsType.WithTokenPresent).FirstOrDefault();
            if (slot == null)
                return EISResponse.ErrorResponse("No slots found");

            ISession session = slot.OpenSession(SessionType.ReadWrite);
            try
            {
                Home.Instance().UpdateStatus("Sign Documents");
                // The session is logged in with the stored PIN only when an earlier login
                // succeeded and the signer type is MCDR or silent signing is enabled.
                if (loggedIn && MCDROrESealIssuerWithSilentSign())
                {
                    session.Login(CKU.CKU_USER, Encoding.UTF8.GetBytes(PropertiesUtils.Instance().TokenPin));
                }

                List<IObjectAttribute> searchTemplate = new List<IObjectAttribute>()
                {
                    session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
                    session.Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true),
                    session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509)
                };
                // If the token holds several matching certificates, the first one is used.
                IObjectHandle certificate = session.FindAllObjects(searchTemplate).FirstOrDefault();
                if (certificate == null)
                {
                    return EISResponse.ErrorResponse("Certificate not found");
                }
                // Reads the DER bytes of the token certificate and matches them by thumbprint in
                // CurrentUser\My. Signing then goes through the store's certificate object rather
                // than the raw token bytes.
                byte[] tokenCertificate = session.GetAttributeValue(certificate, new List<CKA> { CKA.CKA_VALUE })[0].GetValueAsByteArray();
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.MaxAllowed);
                X509Certificate2Collection certList = store.Certificates.Find(X509FindType.FindByThumbprint, new X509Certificate2(tokenCertificate).Thumbprint, false);
                if (certList.Count == 0)
                    return EISResponse.ErrorResponse("no certificates found");

                X509Certificate2 signingCertificate = certList[0];

                // Validation ends here with success, so no content is built or signed.
                if (validateOnly) return EISResponse.SuccessResponse("Success");
                store.Close();
                var eContenttype = new Oid(PkcsObjectIdentifiers.DigestedData.Id);
                // The signed content is the UTF-8 bytes of the canonical string produced by
                // SerializeToken. It is not the original JSON.
                var msg = Encoding.UTF8.GetBytes(json);
                var contentInfo = new ContentInfo(eContenttype, msg);
                // Detached mode: the encoded result carries only the signature data, without the
                // content bytes.
                var signedCms = new SignedCms(contentInfo, true);
                // The ESS certificate hash is the SHA-256 of the signing certificate's DER
                // encoding, computed by HashBytes.
                EssCertIDv2 ess = new EssCertIDv2(new AlgorithmIdentifier(PkcsObjectIdentifiers.IdAASigningCertificateV2), HashBytes(signingCertificate.RawData));

                SigningCertificateV2 signingCertificateV2 = new SigningCertificateV2(new EssCertIDv2[] { ess });
                CmsSigner cmsSigner = new CmsSigner(signingCertificate);
               
                // The digest is SHA-256, and the signing time is stamped in UTC.
                cmsSigner.DigestAlgorithm = new Oid(NistObjectIdentifiers.IdSha256.Id);
                cmsSigner.SignedAttributes.Add(new Pkcs9SigningTime(DateTime.UtcNow));
                cmsSigner.SignedAttributes.Add(new AsnEncodedData(new Oid(PkcsObjectIdentifiers.IdAASigningCertificateV2.Id), signingCertificateV2.GetEncoded()));
                // "MCDR 2019" is matched exactly here, so it takes the non-silent call. Other MCDR
                // names reach the silent check below.
                if (PropertiesUtils.Instance().SignerType.Equals("MCDR 2019"))
                {
                    // Passing silent false lets the platform prompt for the PIN if the key needs
                    // it.
                    signedCms.ComputeSignature(cmsSigner, false);
                }
                else
                {
                    if (MCDROrESealIssuerWithSilentSign())
                    {
                        // Used when the signer type contains "MCDR" or silent signing is on. In
                        // that case the session was logged in above with the stored PIN.
                        signedCms.ComputeSignature(cmsSigner);
                    }
                    else
                    {
                        signedCms.ComputeSignature(cmsSigner, false);
                    }
                }
                // The result is the Base64 of the DER-encoded SignedCms.
                return EISResponse.SuccessResponse(Convert.ToBase64String(signedCms.Encode()));
            }
            catch (Pkcs11Exception ex)
            {
                // Only token errors are turned into responses here; other exceptions propagate.
                // The finally block still resets the status and disposes the session.
                Home.Instance().UpdateStatus("Idle");
                if (ex.Message.Contains("PIN_INCORRECT"))
                {
                    return EISResponse.ErrorResponse("Token Pin is incorrect");
                }
                return EISResponse.ErrorResponse("Unknown error : " + ex.Message);
            }
            finally
            {
                Home.Instance().UpdateStatus("Idle");
                if (session != null)
                {
                    session.Dispose();
                }
            }
        }

        /// <summary>
        /// Returns true for any signer type containing "MCDR", otherwise it returns the SilentSign
        /// setting.
        /// </summary>
        private bool MCDROrESealIssuerWithSilentSign()
        {
            if (PropertiesUtils.Instance().SignerType.Contains("MCDR")) { return true; }
            return PropertiesUtils.Instance().SilentSign;
        }

        public EISResponse ValidateTokendevice()
        {
            return ValidateTokendeviceAndSignWithCms(null, true);
        }

        private EISResponse SignWithCMS(string json)
        {
            // Floats are parsed as decimal and dates are left as strings, so their text survives
            // into the canonical serialization.
            JObject request = JsonConvert.DeserializeObject<JObject>(json, new JsonSerializerSettings
            {
                FloatFormatHandling = FloatFormatHandling.String,
                FloatParseHandling = FloatParseHandling.Decimal
                ,
                DateFormatHandling = DateFormatHandling.IsoDateFormat,
                DateParseHandling = DateParseHandling.None
            });



            // If the body is the literal null, request is null and the ?. operator makes this
            // report missing documents.
            if (request?["documents"] == null)
            {
                return EISResponse.ErrorResponse("Element {documents} not found");
            }


            return LocalSignedCms(request);
        }


        /// <summary>
        /// Mutates the request in place. Each document gets a "signatures" array with one entry of
        /// type "I" holding the Base64 signature. Processing stops at the first failure and returns
        /// that error, while documents already handled keep their added signatures.
        /// </summary>
        private EISResponse LocalSignedCms(JObject request)
        {
            //sign using cms
            foreach (JObject requestDocument in (request["documents"] as JArray).Children())
            {
                string json = Serialize(requestDocument);
                EISResponse response = ValidateTokendeviceAndSignWithCms(json, false);
                if (response.IsResponseError)
                {
                    return response;
                }
                JObject token = new JObject(
                    new JProperty("signatureType", "I"),
                    new JProperty("value", response.Result));
                JArray jArray = new JArray();
                jArray.Add(token);
                requestDocument.Add("signatures", jArray);
            }

            return EISResponse.SuccessResponse(request);
        }

        

        /// <summary>
        /// Used only for the ESS signing-certificate attribute.
        /// </summary>
        private byte[] HashBytes(byte[] input)
        {
            using (var sha256 = SHA256.Create())
            {
                return sha256.ComputeHash(input);
            }
        }
        public string Serialize(JObject request)
        {
            return SerializeToken(request);
        }

        /// <summary>
        /// Builds the canonical string that gets signed. Property names are upper-cased and quoted.
        /// Integers, booleans, floats and dates are quoted as text, strings are JSON-escaped, and
        /// each array element is preceded again by its property name. Null values produce nothing.
        /// Example: {"a":1,"b":[{"c":"x"}]} becomes "A""1""B""B""C""x".
        /// </summary>
        private string SerializeToken(JToken request)
        {
            string str = "";
            if (request.Parent == null)
            {
                SerializeToken(request.First);
            }
            else
            {
                if (request.Type == JTokenType.Property)
                {
                    string upper = ((JProperty)request).Name.ToUpper();
                    str = str + "\"" + upper + "\"";
                    foreach (JToken child in request)// for each child within the current invoice
                    {
                        if (child.Type == JTokenType.Object)
                        {
                            str += SerializeToken(child);
                        }
                        if (child.Type == JTokenType.Integer || child.Type == JTokenType.Boolean || child.Type == JTokenType.Float
                            || child.Type == JTokenType.Date)
                        {
                            str = str + "\"" + child.Value<string>() + "\"";
                        }
                        if (child.Type == JTokenType.String)
                        {
                            str += JsonConvert.ToString(child.Value<string>());
                        }
                        if (child.Type == JTokenType.Array)
                        {
                            foreach (JToken SubSubChild in child.Children())
                            {
                                // The property name is repeated before every element, so an empty
                                // array emits only the name once, at the line above the loop.
                                str = str + "\"" + ((JProperty)request).Name.ToUpper() + "\"";
                                str += SerializeToken(SubSubChild);
                            }
                        }
                    }
                }
            }
            // Objects contribute only the concatenation of their properties, with no braces or
            // separators.
            if (request.Type == JTokenType.Object)// check if object
            {
                foreach (JToken child in request.Children())
                {
                    if (child.Type == JTokenType.Object || child.Type == JTokenType.Property)
                    {
                        str += SerializeToken(child);
                    }
                }
            }
            return str;
        }


        //Authorization
        public static EISResponse ValidRequest(IHttpContext httpContext)
        {
            string authHeader = httpContext.Request.Headers["Authorization"];

            if (string.IsNullOrEmpty(authHeader) && httpContext.Request.Url.ToString().StartsWith("http://localhost")
                && httpContext.Request.IsLocal) //if request from web on this machine
            {
                return EISResponse.SuccessResponse(null);
            }
            if (authHeader == null) { authHeader = ""; }

            // The header must be plain Base64 of "type:pin". Invalid Base64 throws here, and an
            // empty header decodes to "", which fails the length check.
            Byte[] bytes = Convert.FromBase64String(authHeader);
            String[] auths = Encoding.UTF8.GetString(bytes).Split(':');
            if (auths.Length < 2)
            {
                return EISResponse.ErrorResponse("Invalid Authorization");
            }
            // "MCDR" as the first part selects Mcdr info; any other value selects ESeal. For
            // example, "MCDR:1234" gives Mcdr with PIN 1234.
            IssuerInfo info = IssuerInfo.ESeal();
            if (auths[0].Equals("MCDR"))
            {
                info = IssuerInfo.Mcdr();
            }            
            PropertiesUtils.Instance().Info = info;
            return Instance().TryToLoginByPin(auths[1]);
        }
        /// <summary>
        /// Verifies the PIN by logging in and out at once. Only after success is the PIN saved and
        /// loggedIn set, so a wrong PIN leaves the stored PIN unchanged.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        internal EISResponse TryToLoginByPin(string pin)
        {
            try
            {
                string dllFilePath = PropertiesUtils.Instance().DllFilePath;
                if (!(new FileInfo(dllFilePath)).Exists)
                    return EISResponse.ErrorResponse("File " + dllFilePath + " Not Found");

                UpdatePkcs11LibraryIfNeeded(dllFilePath);
                ISlot slot = pkcs11Library.GetSlotList(SlotsType.WithTokenPresent).FirstOrDefault();
                if (slot == null)
                    return EISResponse.ErrorResponse("No slots found");

                using (ISession session = slot.OpenSession(SessionType.ReadWrite))
                {
                    session.Login(CKU.CKU_USER, Encoding.UTF8.GetBytes(pin));
                    session.Logout();
                }
                loggedIn = true;
                PropertiesUtils.Instance().TokenPin = pin;
                PropertiesUtils.Instance().Save();
                return EISResponse.SuccessResponse(null);
            }
            catch (Exception ex)
            {
                // The PKCS#11 wrapper reports a wrong PIN through its message text, so that text
                // is matched instead of an exception type.
                if (ex.Message.Contains("PIN_INCORRECT"))
                {
                    return EISResponse.ErrorResponse("Token Pin is incorrect");
                }
                return EISResponse.ErrorResponse("Unknown error : " + ex.Message);
            }
        }       
    }
}
