/*
 * Hosts the EmbedIO web server on the configured port inside a BackgroundWorker, so the blocking
 * wait stays off the UI thread. Requests go to EISController, with CORS open to any origin, header
 * and method. A message box reports when the server stops.
 */
using System.Threading.Tasks;
using EmbedIO;
using EmbedIO.Cors;
using EmbedIO.WebApi;

namespace NorleBex {
    class ServerUtil : System.Windows.Forms.UserControl {
        public void start() {
            System.ComponentModel.BackgroundWorker myWorker = new System.ComponentModel.BackgroundWorker();
            myWorker.DoWork += CreateAndStartServer;
            myWorker.RunWorkerCompleted += (sender, e) => System.Windows.Forms.MessageBox.Show("The server stopped: " + e.Error?.GetBaseException().Message, "NorleBex");
            myWorker.RunWorkerAsync();
        }

        private void CreateAndStartServer(object sender, System.ComponentModel.DoWorkEventArgs e) {
            WebServer server = new WebServer(PropertiesUtils.Instance().Port);

            server.WithModule(new CorsModule("/", "*", "*", "*"));

            server.WithModule(new WebApiModule("/", AddHeaders).WithController<EISController>());
            // Wait blocks the worker until the server ends. A thrown error reaches
            // RunWorkerCompleted as e.Error.
            server.RunAsync().Wait();
        }

        private  Task AddHeaders(IHttpContext context, object data) {
            // This header is added to every API response so browsers allow pages to reach this
            // localhost server under private network checks.
            context.Response.Headers.Add("Access-Control-Allow-Private-Network", "true");

            return context.SendDataAsync(data);
        }
    }
}
