/*
 * A single Login window lets the user pick one of two issuers and type a PIN. Pressing Login, or
 * Enter through AcceptButton, stores the chosen issuer in PropertiesUtils, tries the PIN, and
 * validates the token device only if the PIN was accepted. Any error is shown in the red label and
 * the window stays. On success it hides itself and shows Home.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace NorleBex {
    public class Login : Form {
        private static Login _instance;

        private readonly ComboBox signerType = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Left = 20, Top = 20, Width = 240 };
        private readonly TextBox pin = new TextBox { PasswordChar = '*', Left = 20, Top = 55, Width = 240 };
        private readonly Button login = new Button { Text = "Login", Left = 20, Top = 90 };
        private readonly Label error = new Label { ForeColor = Color.Red, Left = 20, Top = 125, Width = 240, Height = 40 };

        public static Login Instance() {
            if (_instance != null)
                return _instance;

            _instance = new Login();
            return _instance;
        }

        private Login() {
            // Home is made here, on the thread building Login, so both forms' handles and Home's
            // queued BeginInvoke calls belong to this UI thread.
            Home.Instance();
            Text = "NorleBex Login";
            Width = 300;
            Height = 220;
            signerType.Items.AddRange(new object[] { IssuerInfo.Mcdr().Issuer, IssuerInfo.ESeal().Issuer });
            // IndexOf gives -1 when the stored signer type matches neither issuer, and Math.Max
            // turns that into 0, the Mcdr entry.
            signerType.SelectedIndex = Math.Max(0, signerType.Items.IndexOf(PropertiesUtils.Instance().SignerType));
            login.Click += (sender, e) => LogIn();
            AcceptButton = login;
            Controls.AddRange(new Control[] { signerType, pin, login, error });
        }

        private void LogIn() {
            // Index 0 is the Mcdr issuer added above, and any other index means ESeal. The issuer
            // is set before either login call runs.
            PropertiesUtils.Instance().Info = signerType.SelectedIndex == 0 ? IssuerInfo.Mcdr() : IssuerInfo.ESeal();
            EISResponse response = EISUtils.Instance().TryToLoginByPin(pin.Text);
            if (!response.IsResponseError)
                response = EISUtils.Instance().ValidateTokendevice();
            if (response.IsResponseError) {
                error.Text = response.Error;
                return;
            }
            // The old error is cleared so the label is empty if Login is shown again later.
            error.Text = "";
            Hide();
            Home.Instance().ShowForm();
        }
    }
}
