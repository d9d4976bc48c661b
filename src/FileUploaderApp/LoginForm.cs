/*
 * Collects a user name and password, posts them as a form to the server's /login path, and on
 * success records the login in static state that other code reads. IsLoggedIn, Username and
 * CookieContainer are that state. The login request's handler uses CookieContainer, so cookies the
 * server sets land there. Those cookies are then flattened to name=value pairs and saved with the
 * user name in auth.json. LoadAuth reads that file back into the same container at start. The
 * dialog closes with OK only after a successful login; Cancel closes it through the form's
 * CancelButton.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FileUploaderApp
{
    public class LoginForm : Form
    {
        /// <summary>
        /// Read once from the app settings; both the /login address and the URI that cookies are
        /// stored and looked up under are built from it, so they always refer to the same host.
        /// </summary>
        private static readonly string ServerUrl = ConfigurationManager.AppSettings["OwnServerUrl"];
        private System.Windows.Forms.Label labelUsername;
        private System.Windows.Forms.TextBox textBoxUsername;
        private System.Windows.Forms.Label labelPassword;
        private System.Windows.Forms.TextBox textBoxPassword;
        private System.Windows.Forms.Label labelStatus;
        private System.Windows.Forms.Button buttonLogin;
        private System.Windows.Forms.Button buttonCancel;

        /// <summary>
        /// Static, so the login is shared by every form in the process; LoadAuth and a successful
        /// login both set these.
        /// </summary>
        public static bool IsLoggedIn { get; set; }
        public static string Username { get; set; } = "";
        public static CookieContainer CookieContainer { get; set; } = new CookieContainer();

        private static string AuthPath => Path.Combine(Form1.GetLocalAppDataPath(), "auth.json");

        public LoginForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// With no auth.json the static state is left as it was. The saved Cookies string has the
        /// form written by the login handler, for example "session=ab12,x=1", which SetCookies
        /// splits at commas into two cookies for the server URI.
        /// </summary>
        public static void LoadAuth()
        {
            if (!File.Exists(AuthPath))
            {
                return;
            }
            JObject auth = JObject.Parse(File.ReadAllText(AuthPath));
            Username = (string)auth["Username"];
            CookieContainer.SetCookies(new Uri(ServerUrl), (string)auth["Cookies"]);
            IsLoggedIn = true;
        }

        private async void buttonLogin_Click(object sender, EventArgs e)
        {
            // Only empty strings are refused here; a value of spaces is still sent to the server.
            if (textBoxUsername.Text == "" || textBoxPassword.Text == "")
            {
                labelStatus.Text = "Enter a user name and a password.";
                return;
            }
            var content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "username", textBoxUsername.Text },
                { "password", textBoxPassword.Text }
            });
            // Sharing the static container means Set-Cookie headers from the login response are
            // stored where later requests and LoadAuth use them.
            using (HttpClient client = new HttpClient(new HttpClientHandler { CookieContainer = CookieContainer, UseCookies = true }))
            {
                try
                {
                    HttpResponseMessage response = await client.PostAsync(ServerUrl + "/login", content);
                    // Any non-success status, not only 401, is reported as wrong credentials.
                    if (!response.IsSuccessStatusCode)
                    {
                        labelStatus.Text = "Login refused: wrong user name or password.";
                        return;
                    }
                }
                catch (HttpRequestException ex)
                {
                    labelStatus.Text = "Login failed: " + ex.Message;
                    return;
                }
            }
            IsLoggedIn = true;
            Username = textBoxUsername.Text;
            // Two cookies session=ab12 and x=1 become "session=ab12,x=1", the format LoadAuth
            // hands back to SetCookies.
            string cookies = string.Join(",", CookieContainer.GetCookies(new Uri(ServerUrl)).Cast<Cookie>().Select(c => c.Name + "=" + c.Value));
            File.WriteAllText(AuthPath, JsonConvert.SerializeObject(new { Username, Cookies = cookies }, Formatting.Indented));
            // Setting DialogResult closes a modal dialog; a form shown with Show stays open, and
            // the tests poll this value instead.
            DialogResult = DialogResult.OK;
        }

        private void InitializeComponent()
        {
            this.labelUsername = new System.Windows.Forms.Label();
            this.textBoxUsername = new System.Windows.Forms.TextBox();
            this.labelPassword = new System.Windows.Forms.Label();
            this.textBoxPassword = new System.Windows.Forms.TextBox();
            this.labelStatus = new System.Windows.Forms.Label();
            this.buttonLogin = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // labelUsername
            // 
            this.labelUsername.AutoSize = true;
            this.labelUsername.Location = new System.Drawing.Point(12, 15);
            this.labelUsername.Name = "labelUsername";
            this.labelUsername.TabIndex = 0;
            this.labelUsername.Text = "User name:";
            // 
            // textBoxUsername
            // 
            this.textBoxUsername.Location = new System.Drawing.Point(85, 12);
            this.textBoxUsername.Name = "textBoxUsername";
            this.textBoxUsername.TabIndex = 1;
            this.textBoxUsername.Size = new System.Drawing.Size(187, 20);
            // 
            // labelPassword
            // 
            this.labelPassword.AutoSize = true;
            this.labelPassword.Location = new System.Drawing.Point(12, 41);
            this.labelPassword.Name = "labelPassword";
            this.labelPassword.TabIndex = 2;
            this.labelPassword.Text = "Password:";
            // 
            // textBoxPassword
            // 
            this.textBoxPassword.Location = new System.Drawing.Point(85, 38);
            this.textBoxPassword.Name = "textBoxPassword";
            this.textBoxPassword.TabIndex = 3;
            this.textBoxPassword.Size = new System.Drawing.Size(187, 20);
            this.textBoxPassword.UseSystemPasswordChar = true;
            // 
            // labelStatus
            // 
            this.labelStatus.Location = new System.Drawing.Point(12, 64);
            this.labelStatus.Name = "labelStatus";
            this.labelStatus.TabIndex = 4;
            this.labelStatus.Size = new System.Drawing.Size(260, 30);
            // 
            // buttonLogin
            // 
            this.buttonLogin.Location = new System.Drawing.Point(116, 97);
            this.buttonLogin.Name = "buttonLogin";
            this.buttonLogin.TabIndex = 5;
            this.buttonLogin.Size = new System.Drawing.Size(75, 23);
            this.buttonLogin.Text = "Log In";
            this.buttonLogin.Click += new System.EventHandler(this.buttonLogin_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Location = new System.Drawing.Point(197, 97);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.TabIndex = 6;
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.Text = "Cancel";
            // 
            // LoginForm
            // 
            this.AcceptButton = this.buttonLogin;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(284, 132);
            this.Controls.Add(this.labelUsername);
            this.Controls.Add(this.textBoxUsername);
            this.Controls.Add(this.labelPassword);
            this.Controls.Add(this.textBoxPassword);
            this.Controls.Add(this.labelStatus);
            this.Controls.Add(this.buttonLogin);
            this.Controls.Add(this.buttonCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "LoginForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Log In";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
