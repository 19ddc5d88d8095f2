/*
 * Signs the user in by posting the email and password as a form to the add-in API endpoint,
 * waiting on the reply, and reading its JSON as a flat string dictionary. On success the encrypted
 * api key and its expiry are written to the registry under EncryptEmail's path, where
 * ThisAddIn_Startup looks for the key, and this window is replaced by the encrypt window.
 * Otherwise the server's message is shown.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Web.Script.Serialization;
using System.Windows;
using Registry = Microsoft.Win32.Registry;
using Exception = System.Exception;

namespace OutlookAddIn2
{
    /// <summary>
    /// Interaction logic for Login.xaml
    /// </summary>
    public partial class Login : Window
    {
        public Login()
        {
            InitializeComponent();
        }

        //logs in to the portal, stores the api key and opens the encrypt window
        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var values = new Dictionary<string, string>
                {
                    { "action", "Login" },
                    { "email", Email_Textbox.Text },
                    { "password", Password_Textbox.Password }
                };

                var content = new FormUrlEncodedContent(values);
                var client = new HttpClient();
                var response = client.PostAsync(EncryptEmail.PARAM_URL + "/API/OutlookAddIn", content).Result;
                if (response.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    throw new HttpRequestException("Unexpected response status: " + response.StatusCode);
                }

                String responseString = response.Content.ReadAsStringAsync().Result;
                JavaScriptSerializer oJS = new JavaScriptSerializer();
                // The reply's values must all be strings here, and a missing success, api_key,
                // expire or message key throws KeyNotFoundException.
                Dictionary<string, string> o = oJS.Deserialize<Dictionary<string, string>>(responseString);

                if (o["success"] == "1")
                {
                    Registry.SetValue(EncryptEmail.PARAM_REG_PATH, "OutlookPluginKey", EncryptEmail.Encrypt(o["api_key"]));
                    Registry.SetValue(EncryptEmail.PARAM_REG_PATH, "OutlookPluginKeyExpire", o["expire"]);
                    this.Close();
                    EncryptEmail encryptEmail = new EncryptEmail();
                    encryptEmail.Show();
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show(o["message"]);
                }
            }
            catch (Exception)
            {
                // Every failure ends here with the same message, including a non-OK status, a
                // network error and a malformed or incomplete reply.
                System.Windows.Forms.MessageBox.Show("Error, Please contact support @ support@secure-mail.example");
            }
        }
    }
}
