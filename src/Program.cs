/*
 * Runs the app as a single instance. The first process owns a named mutex, starts the local HTTP
 * server and shows the login form. A later process instead calls the running one's /show endpoint
 * on localhost and exits quietly if the reply contains "Ok". Any other reply is thrown as an
 * error. On every exit the PKCS#11 library is disposed.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NorleBex {
    static class Program {
        private static Mutex mutex;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static async Task Main() {
            try {
                // mutexOpened is false when another process already owns the name. The static
                // field keeps the mutex alive for the whole run.
                mutex = new Mutex(true, "NorleBex", out var mutexOpened);
                Application.EnableVisualStyles();
                if (!mutexOpened) {
                    HttpClient client = new HttpClient();
                    HttpResponseMessage response = await client.GetAsync($"http://localhost:{PropertiesUtils.Instance().Port}/show");
                    response.EnsureSuccessStatusCode();
                    string result = await response.Content.ReadAsStringAsync();
                    if (result.Contains("Ok"))
                        return;
                    else
                        throw new Exception(result);
                }

                Application.SetCompatibleTextRenderingDefault(false);
                new ServerUtil().start();

                Application.Run(Login.Instance());
            }

            finally {
                EISUtils.Instance().Pkcs11Library?.Dispose();
            }
        }
    }
}
