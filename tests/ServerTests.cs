/*
 * These integration tests run the real server and forms. AppFixture starts ServerUtil and the
 * Login message loop on a background STA thread, then waits for the window to show and for /ping
 * to answer. The tests then call the server over HTTP on port 7994 and reach the forms through
 * Invoke on Login's thread. Parallel runs are off because every test shares one port and the
 * PropertiesUtils and form singletons, so each test first sets the TokenPin or SilentSign it
 * needs.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorleBex.Tests {
    // The program as Program.Main joins it: the server, then Login (which makes Home) on a UI thread.
    public class AppFixture {
        public const string Pin = "1234"; // the PIN of the token that stubs/token.sh makes

        public AppFixture() {
            // The Shown handler sets this event on the UI thread, and the test thread waits up to
            // 30 seconds for it.
            ManualResetEvent shown = new ManualResetEvent(false);
            Thread ui = new Thread(() => {
                new ServerUtil().start();
                // This first call to Login.Instance creates Login, and with it Home, on this
                // thread, so both forms' handles belong to it.
                Login.Instance().Shown += (sender, e) => shown.Set();
                Application.Run(Login.Instance());
            }) { IsBackground = true };
            // Windows Forms needs a single-threaded apartment.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Assert.True(shown.WaitOne(30000), "the Login window did not show");
            Until(() => Get("http://localhost:7994/ping").StatusCode == System.Net.HttpStatusCode.OK);
        }

        public static HttpResponseMessage Get(string url) {
            // .Result wraps a refused connection in AggregateException, which becomes a 503 so
            // that Until keeps polling instead of throwing.
            try { return new HttpClient().GetAsync(url).Result; }
            catch (AggregateException) { return new HttpResponseMessage(System.Net.HttpStatusCode.ServiceUnavailable); }
        }

        public static T OnUi<T>(Func<T> action) {
            // Invoke runs the call on Login's thread, blocks until it returns, and hands back an
            // object that is cast to T.
            return (T)Login.Instance().Invoke(action);
        }

        public static void Until(Func<bool> condition) {
            // The condition is polled up to 100 times, 100 ms apart (about 10 seconds). The final
            // Assert checks it once more, so a timeout fails the test.
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition());
        }
    }

    public class ServerTests : IClassFixture<AppFixture> {
        [Fact]
        public void TestAndPingAnswerWithThePrivateNetworkHeader() {
            foreach (var (path, text) in new[] { ("test", "E_Invoice Signing Server is Running"), ("ping", "ok") }) {
                HttpResponseMessage response = AppFixture.Get("http://localhost:7994/" + path);
                // The body is compared with the JSON-serialized string, so "ok" must arrive with
                // its quotes.
                Assert.Equal(JsonConvert.SerializeObject(text), response.Content.ReadAsStringAsync().Result);
                Assert.Equal("true", response.Headers.GetValues("Access-Control-Allow-Private-Network").Single());
            }
            // a second server can't take the port, and says so
            AppFixture.OnUi(() => { new ServerUtil().start(); return 0; });
            // The second server's notice is found as another open form with Home's title. It is
            // polled because it may appear after start returns, and it is closed so it does not
            // linger into later tests.
            Form box = null;
            AppFixture.Until(() => (box = AppFixture.OnUi(() => Application.OpenForms.Cast<Form>()
                .FirstOrDefault(form => form.Text == "NorleBex" && form != Home.Instance()))) != null);
            AppFixture.OnUi(() => { box.Close(); return 0; });
        }

        [Fact]
        public void LoginButtonRefusesAWrongPinThenShowsHome() {
            // The PIN is cleared so the test starts logged out whatever ran before it.
            PropertiesUtils.Instance().TokenPin = null;
            Form login = Login.Instance();
            // Home is hidden and Login shown, so both visibility checks start from a known state.
            AppFixture.OnUi(() => { Home.Instance().Hide(); login.Show(); return 0; });

            Assert.Equal("Token Pin is incorrect", Press(login, "9999"));
            Assert.False(AppFixture.OnUi(() => Home.Instance().Visible));
            Assert.False(Home.LoggedIn());

            Press(login, AppFixture.Pin);
            // Login hides inside the click, but Home shows through a queued BeginInvoke, so the
            // check has to poll.
            AppFixture.Until(() => AppFixture.OnUi(() => Home.Instance().Visible && !login.Visible));
            Assert.True(Home.LoggedIn());
        }

        [Fact]
        public void ShowBringsUpHomeOnceLoggedIn() {
            // With a PIN stored, the server treats the app as logged in.
            PropertiesUtils.Instance().TokenPin = AppFixture.Pin;
            AppFixture.OnUi(() => { Home.Instance().Hide(); return 0; });

            // The window is shown through a queued call after the answer, hence the polling below.
            Assert.Contains("Ok", AppFixture.Get("http://localhost:7994/show").Content.ReadAsStringAsync().Result);
            AppFixture.Until(() => AppFixture.OnUi(() => Home.Instance().Visible));
        }

        [Fact]
        public void SignsEachDocumentForBothSignerTypesAndWithTheAcceptedPin() {
            // Two documents carry a large integer item code and decimals with trailing zeros, so
            // the test checks that numbers come back as sent.
            string body = "{\"documents\":[" + Document("1") + "," + Document("2") + "]}";
            JArray sent = (JArray)RuleTests.Parse(body)["documents"];
            PropertiesUtils.Instance().SilentSign = false; // ESEAL then signs without logging in
            foreach (string authorization in new[] { "ESEAL:" + AppFixture.Pin, "MCDR:" + AppFixture.Pin, null }) {
                JArray signed = (JArray)RuleTests.Parse(Post(Local, authorization, body))["Result"]["documents"];
                // SilentSign becomes true after the first round, so only the ESEAL request runs
                // with it false. The MCDR request and the request without a header run with it
                // true.
                PropertiesUtils.Instance().SilentSign = true;
                Assert.Equal(2, signed.Count);
                for (int i = 0; i < signed.Count; i++) {
                    JObject signature = (JObject)((JArray)signed[i]["signatures"]).Single();
                    Assert.Equal("I", (string)signature["signatureType"]);
                    ((JObject)signed[i]).Remove("signatures");
                    string text = EISUtils.Instance().Serialize((JObject)sent[i]);
                    Assert.Equal(text, EISUtils.Instance().Serialize((JObject)signed[i])); // the answer keeps each number as sent
                    // The signature is detached CMS over the UTF-8 canonical text.
                    // CheckSignature(true) verifies the signature only, not the certificate chain.
                    SignedCms cms = new SignedCms(new ContentInfo(Encoding.UTF8.GetBytes(text)), true);
                    cms.Decode(Convert.FromBase64String((string)signature["value"]));
                    cms.CheckSignature(true);
                    Assert.Equal("CN=NorleBex Test Signer", cms.SignerInfos[0].Certificate.Subject); // the token's, not the store's other one
                }
            }
        }

        [Fact]
        public void SigningAnswersItsErrors() {
            string body = "{\"documents\":[" + Document("1") + "]}";
            // With the PIN cleared, the request without a header fails with the login notice.
            PropertiesUtils.Instance().TokenPin = null;
            Assert.Contains("Make Sure That NorleBex is logged in", Post(Local, null, body));
            Assert.Contains("Element {documents} not found", Post(Local, "MCDR:" + AppFixture.Pin, "{\"invoice\":{}}"));
            Assert.Contains("Token Pin is incorrect", Post(Local, "MCDR:9999", body));
            Assert.Contains("Invalid Authorization", Post("http://127.0.0.1:7994/signDocuments", null, body));
        }

        private const string Local = "http://localhost:7994/signDocuments";

        private static string Document(string id) {
            // The issuer name holds a comma and escaped quotes, and the address is nested.
            // salesTotal is 10.50 on one line and the integer 3 on the other.
            return "{\"internalId\":\"" + id + "\",\"issuer\":{\"name\":\"Acme, \\\"Cairo\\\"\",\"address\":{\"city\":\"Giza\"}},"
                + "\"invoiceLines\":[{\"description\":\"pen\",\"itemCode\":10000000001,\"salesTotal\":10.50},{\"description\":\"ink\",\"salesTotal\":3}],\"totalAmount\":13.50}";
        }

        private static string Post(string url, string authorization, string body) {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(body) };
            if (authorization != null)
                request.Headers.TryAddWithoutValidation("Authorization", Convert.ToBase64String(Encoding.UTF8.GetBytes(authorization)));
            return new HttpClient().SendAsync(request).Result.Content.ReadAsStringAsync().Result;
        }

        // Types the PIN and presses Login; answers the error label's text.
        private static string Press(Form login, string pin) {
            return AppFixture.OnUi(() => {
                // Press relies on Login having exactly one TextBox and one Button, and on the
                // error label being the last Label.
                login.Controls.OfType<TextBox>().Single().Text = pin;
                login.Controls.OfType<Button>().Single().PerformClick();
                return login.Controls.OfType<Label>().Last().Text;
            });
        }
    }
}
