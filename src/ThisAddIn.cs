using System;
using Registry = Microsoft.Win32.Registry;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace OutlookAddIn2
{
    //the add-in that Outlook loads: Outlook sets Application and calls ThisAddIn_Startup
    public partial class ThisAddIn
    {
        public Outlook.Application Application;

        //opens the login window when no key is stored, else the encrypt window
        public void ThisAddIn_Startup(object sender, System.EventArgs e)
        {
            Globals.ThisAddIn = this;

            if (String.IsNullOrEmpty((String)Registry.GetValue(EncryptEmail.PARAM_REG_PATH, "OutlookPluginKey", "")))
            {
                Login login = new Login();
                login.Show();
            }
            else
            {
                EncryptEmail encryptEmail = new EncryptEmail();
                encryptEmail.Show();
            }
        }
    }

    //the running add-in
    internal sealed partial class Globals
    {
        internal static ThisAddIn ThisAddIn;
    }
}
