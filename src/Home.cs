/*
 * Home is one lazily built status window that other threads drive safely. ShowForm and
 * UpdateStatus queue their work with BeginInvoke, so it runs on the thread that made the handle.
 * Closing the window ends the whole application. LoggedIn reports whether a token PIN is stored in
 * PropertiesUtils.
 */
using System;
using System.Windows.Forms;

namespace NorleBex {
    public class Home : Form {
        private static Home _instance;

        private readonly Label status = new Label { Text = "Idle", AutoSize = true, Left = 20, Top = 20 };

        /// <summary>
        /// The first call builds the form on the calling thread, which then owns its handle and
        /// runs every BeginInvoke. Later calls return that same form.
        /// </summary>
        public static Home Instance() {
            if (_instance != null)
                return _instance;

            _instance = new Home();
            return _instance;
        }

        private Home() {
            Text = "NorleBex";
            Width = 300;
            Height = 120;
            Controls.Add(status);
            // Closing Home ends the message loop and the program, not just this window.
            FormClosed += (sender, e) => Application.Exit();
            // the server's threads call in through BeginInvoke, which needs the handle made here on the UI thread
            CreateHandle();
        }

        public static bool LoggedIn() {
            // Logged in means only that a non-empty PIN is stored; the token itself is not asked.
            return !string.IsNullOrEmpty(PropertiesUtils.Instance().TokenPin);
        }

        public void ShowForm() {
            BeginInvoke((Action)(() => {
                Show();
                WindowState = FormWindowState.Normal;
                BringToFront();
                Activate();
            }));
        }

        public void UpdateStatus(string text) {
            BeginInvoke((Action)(() => status.Text = text));
        }
    }
}
