/*
 * Runs the Outlook compose-window dialog that uploads attachments to a web API and replaces the
 * open message's HTML body with a link card pointing at the server copy. The constructor reads and
 * decrypts the stored API key, which every request then sends. File uploads run on a background
 * task, fill the shared files list and set is_encrypting. EncryptButton_Click reads that list
 * along with the recipients, subject, body and password fields, checks them, posts them, and
 * rewrites the mail so the user can press Send. Logging, key encryption, clipboard output and
 * password-reuse helpers sit around that flow.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using Microsoft.Office.Interop.Outlook;
using System.IO;
using System.Security.Cryptography;
using DataFormats = System.Windows.Forms.DataFormats;
using Newtonsoft.Json;
using Window = System.Windows.Window;
using Registry = Microsoft.Win32.Registry;
using Outlook = Microsoft.Office.Interop.Outlook;
using Exception = System.Exception;

namespace OutlookAddIn2
{
    /// <summary>
    /// Interaction logic for EncryptEmail.xaml
    /// </summary>
    public partial class EncryptEmail : Window
    {
        /// <summary>
        /// This is a full registry key name including the hive, which is the form Registry.GetValue
        /// and Registry.SetValue take; every stored setting below is a value under this one key.
        /// </summary>
        internal const string PARAM_REG_PATH = @"HKEY_CURRENT_USER\EvteTro";
        /// <summary>
        /// Base address of the server; every request in this class posts to this address plus
        /// "/API/OutlookAddIn" and picks the operation with an action field.
        /// </summary>
        internal const string PARAM_URL = @"https://secure-mail.example";
        /// <summary>
        /// Filled in by the constructor and sent as api_key with every upload, delete, encrypt and
        /// last-password request; Logout_Click clears it.
        /// </summary>
        private string PARAM_API_KEY = "";
        /// <summary>
        /// Set by UploadFiles for the whole time its background task runs; EncryptButton_Click
        /// refuses to continue while it is true.
        /// </summary>
        private bool is_encrypting = false;

        /// <summary>
        /// These three defaults are overwritten from the registry just before the link card is
        /// built, and they set the card's title cell colour, text and text colour.
        /// </summary>
        private string body_color = "green";
        private string title_text = "EvteTro Portal";
        private string title_text_color = "white";

        private Inspectors inspectors = null;

        //checks for numeric input in textbox
        private static readonly Regex _regex = new Regex("^[0-9]*$");
        /// <summary>
        /// Holds one entry per successfully uploaded file; its ids go to the server, its titles and
        /// sizes go into the card, and removal replaces it with a new filtered list.
        /// </summary>
        private List<FileItem> files = new List<FileItem>();

        public EncryptEmail()
        {
            // The stored value is expected to be the Base64 output of Encrypt; the call passes ""
            // as the default for a missing value name.
            PARAM_API_KEY = (String)Registry.GetValue(PARAM_REG_PATH, "OutlookPluginKey", "");

            // If Base64 decoding or decryption throws, the exception is swallowed and the key
            // keeps whatever raw value was read from the registry.
            try { PARAM_API_KEY = Decrypt(PARAM_API_KEY); }
            catch (Exception) { }

            InitializeComponent();

            // Both checkbox defaults come from registry strings parsed by Convert.ToBoolean, so
            // only text that parses as true or false is accepted here.
            Request_Documents_Back_Check.IsChecked = Convert.ToBoolean((String)Registry.GetValue(PARAM_REG_PATH, "OutlookRequestDocumentsBackDefault", "false"));
            Show_File_Names_Check.IsChecked = Convert.ToBoolean((String)Registry.GetValue(PARAM_REG_PATH, "OutlookShowFileNamesDefault", "false"));
        }


        //determines wether input for a textbox is allowed
        private static bool IsTextAllowed(string text)
        {
            // The pattern is anchored and uses *, so it matches only digits and also matches the
            // empty string; a cleared box passes here and is caught later by the expiry check in
            // EncryptButton_Click.
            return _regex.IsMatch(text);
        }

        //pasting event handler for textbox
        private void TextBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
        }

        //encrypts the email with attachments and replaces the body in the outlook email by clicking the encrypt button
        private void EncryptButton_Click(object sender, RoutedEventArgs e)
        {
            // Every failure below, including HTTP errors, missing response keys and failed
            // conversions, ends in the outer catch, which logs the error and shows the generic
            // support message.
            try
            {
                // The progress overlay is shown here and hidden again after the outer try,
                // whichever path was taken.
                this.EncryptingController.Dispatcher.Invoke(() => EncryptingController.Visibility = Visibility.Visible, System.Windows.Threading.DispatcherPriority.Background);
                this.Encrypting.Dispatcher.Invoke(() => Encrypting.Content = "Creating", System.Windows.Threading.DispatcherPriority.Background);
                this.EncrypterProgress.Dispatcher.Invoke(() => EncrypterProgress.Value = 0, System.Windows.Threading.DispatcherPriority.Background);

                
                bool is_valid = true;
                String error_message = "";

                Inspector inspector = Globals.ThisAddIn.Application.ActiveInspector();
                MailItem item = inspector.CurrentItem;

                // The uploaded ids are joined with "~" and the trailing separator is removed, so
                // ids 5 and 9 become "5~9"; no uploads give an empty string.
                String files_string = "";
                foreach (var file in files)
                {
                    files_string += file.id + "~";
                }
                if (files_string.Length > 0)
                {
                    files_string = files_string.Remove(files_string.Length - 1);
                }

                //get the Outlook Recipients
                var recipients = item.Recipients;

                string ToEm = "";
                string CCs = "";
                string BCCs = "";

                String To_email_address_string = "";
                String CC_email_address_string = "";
                String BCC_email_address_string = "";

                // The To, CC and BCC display strings decide which list each resolved recipient
                // goes into.
                ToEm = item.To;
                CCs = item.CC;
                BCCs = item.BCC;

                WriteToErrorLog("Got Everything", "No Error");
                try
                {
                    // Each recipient is sorted by whether its display name appears inside the To
                    // string, then CC, then BCC, in that order. The first match wins, and a
                    // recipient whose name appears in none of them is dropped. Each list is built
                    // as addresses followed by "~".
                    foreach (Recipient recipient in recipients)
                    {
                        Outlook.PropertyAccessor pa = recipient.PropertyAccessor;

                        // The string read from this MAPI property tag is what goes into the lists,
                        // not the recipient's display name.
                        string SMTPAddress = pa.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x39FE001E").ToString();

                        // This is a substring test on the whole To text, so a name that is
                        // contained in another To entry's name also counts as a To match.
                        if (ToEm.Contains(recipient.Name))
                        {
                            To_email_address_string = To_email_address_string + SMTPAddress + "~";
                        }
                        else if (CCs.Contains(recipient.Name))
                        {
                            CC_email_address_string = CC_email_address_string + SMTPAddress + "~";
                        }
                        else if (BCCs.Contains(recipient.Name))
                        {
                            BCC_email_address_string = BCC_email_address_string + SMTPAddress + "~";
                        }
                    }
                }
                catch (Exception err)
                {
                    // If any recipient's property read fails, all three lists are discarded,
                    // including any addresses already collected, and rebuilt from the display
                    // strings alone.
                    WriteToErrorLog(err.ToString(), "SMTP Error");
                    To_email_address_string = "";
                    if (ToEm != "" && ToEm != null)
                    {
                        // Brackets and semicolons are stripped and the text is split on spaces, so
                        // "Name (addr); other" becomes the tokens Name, addr and other. Only
                        // tokens that IsValidEmail accepts exactly are kept, which drops bare
                        // display-name words.
                        ToEm = ToEm.Replace("(", "");
                        ToEm = ToEm.Replace(")", "");
                        ToEm = ToEm.Replace(";", "");
                        // Each kept token gets a trailing "~", and that trailing separator is
                        // removed after the catch along with those from the normal path.
                        foreach (String email in ToEm.Split(' '))
                        {
                            if (IsValidEmail(email))
                            {
                                To_email_address_string = To_email_address_string + email + "~";
                            }
                        }
                    }


                    CC_email_address_string = "";
                    if (CCs != "" && CCs != null)
                    {
                        CCs = CCs.Replace("(", "");
                        CCs = CCs.Replace(")", "");
                        CCs = CCs.Replace(";", "");
                        foreach (String email in CCs.Split(' '))
                        {
                            if (IsValidEmail(email))
                            {
                                CC_email_address_string = CC_email_address_string + email + "~";
                            }
                        }
                    }

                    BCC_email_address_string = "";
                    if (BCCs != "" && BCCs != null)
                    {
                        BCCs = BCCs.Replace("(", "");
                        BCCs = BCCs.Replace(")", "");
                        BCCs = BCCs.Replace(";", "");
                        foreach (String email in BCCs.Split(' '))
                        {
                            if (IsValidEmail(email))
                            {
                                BCC_email_address_string = BCC_email_address_string + email + "~";
                            }
                        }
                    }
                }

                WriteToErrorLog("Got Everything", "No Error");

                // An empty To list, whether the field was blank or nothing in it could be
                // resolved, makes this fall through to a prompt instead of failing at once.
                if (To_email_address_string.Length > 0)
                {
                    To_email_address_string = To_email_address_string.Remove(To_email_address_string.Length - 1);
                }
                else
                {
                    String email_entry = "";
                    
                    is_valid = false;
                    // The user types addresses separated by semicolons. Cancelling or leaving the
                    // box empty returns an empty string and adds the "did not set anything"
                    // message.
                    String test_email_address_string_message = Microsoft.VisualBasic.Interaction.InputBox("We could not read the TO Field in outlook, please enter the email addresses seperated by ' ; ' (Ex user1@secure-mail.example;user2@secure-mail.example;user3@secure-mail.example)", "Unable to read emails","");
                    if (test_email_address_string_message != "" && test_email_address_string_message != null)
                    {
                        is_valid = true;
                        // Spaces are removed before splitting on ';', so "a ; b" is checked as "a"
                        // and "b". Each token that fails IsValidEmail adds its own line to the
                        // error text and marks the request invalid, while the valid tokens are
                        // still collected.
                        test_email_address_string_message = test_email_address_string_message.Replace(" ", "");
                        foreach (String email in test_email_address_string_message.Split(';'))
                        {
                            if (IsValidEmail(email))
                            {
                                To_email_address_string = To_email_address_string + email + "~";
                            }
                            else
                            {
                                email_entry += email + " is not a valid email address. \n";
                                is_valid = false;
                            }
                        }
                        // TrimEnd removes the trailing "~" here because this branch skips the
                        // Remove step used for the normal path.
                        To_email_address_string = To_email_address_string.TrimEnd('~');
                    }
                    else
                    {
                        email_entry += "You did not set anything in the popup TO box. \n";
                    }

                    if (!is_valid)
                    {
                        error_message += email_entry;
                    }
                }

                // CC and BCC may stay empty; only To is required.
                if (CC_email_address_string.Length > 0)
                {
                    CC_email_address_string = CC_email_address_string.Remove(CC_email_address_string.Length - 1);
                }

                if (BCC_email_address_string.Length > 0)
                {
                    BCC_email_address_string = BCC_email_address_string.Remove(BCC_email_address_string.Length - 1);
                }

                //if the encryption is still hapening it cannot continue, must wait for it to finish
                if (is_encrypting == true)
                {
                    is_valid = false;
                    error_message += "Still Encrypting files, files must be uploaded first. \n";
                }

                WriteToErrorLog("Cut Addresses Lenght", "No Error");

                //this sets the email body info
                String body = "";
                // The body stays empty unless the encrypt-body box is checked, in which case the
                // message's current HTML goes to the server. Type "1" is replaced with "2" when
                // the request-documents-back box is checked.
                String type = "1";
                if (Encrypt_Email_Body_Check.IsChecked == true) //this sets the body to be empty if we are not encrypting the email body
                {
                    body = item.HTMLBody;
                }

                WriteToErrorLog("Got Email Body", "No Error");

                // Only these two strings are ever sent as type.
                if (Request_Documents_Back_Check.IsChecked == true)
                {
                    type = "2";
                }

                //grab the subject from the item
                String subject = item.Subject;
                // The hint and both password boxes are read as they stand, including a random
                // password filled in by User_Last_Password_Check_Click.
                String hint = Hint_Textbox.Text;
                String password = Password_Textbox.Password;
                String confirm_password = Confirm_Password_Textbox.Password;

                WriteToErrorLog("Got Subject + Hint", "No Error");

                //make sure they can'ts end an email without a subject
                if (subject == null || subject == "")
                {
                    is_valid = false;
                    error_message += "Need to set the subject in outlook before encryption. \n";
                }

                //needs a hint in the add-in before sending an email
                if (hint == "")
                {
                    is_valid = false;
                    error_message += "Need to set the hint in the add-in before encryption. \n";
                }

                //needs a password in the add-in before sending an email
                if (password == "")
                {
                    is_valid = false;
                    error_message += "Please set a password. \n";
                }

                if (password != "" && password != confirm_password)
                {
                    is_valid = false;
                    error_message += "Please make sure the passwords you entered match. \n";
                }

                //needs the days until expire in the add-in before sending an email, the box may be cleared
                if (Expire_Textbox.Text == "")
                {
                    is_valid = false;
                    error_message += "Please set the days until expire. \n";
                }

                // Every check above adds its own line to error_message rather than stopping, so
                // the user sees all the problems in one box; nothing is sent unless all of them
                // passed.
                if (is_valid == true)
                {
                    WriteToErrorLog("Valid Email", "Valid Email");
                    // The text from the add-in's body box always goes first, joined with a space,
                    // even when the HTML body was left empty.
                    body = Body_Textbox.Text + " " + body;

                    this.EncrypterProgress.Dispatcher.Invoke(() => EncrypterProgress.Value = 50, System.Windows.Threading.DispatcherPriority.Background);
                    // All values are sent as form fields. use_last_password is the checkbox value
                    // turned into the lowercase text "true" or "false", or an empty string if the
                    // box has no value.
                    var values = new Dictionary<string, string>
                    {
                        { "action", "EncryptEmail" },
                        { "api_key", PARAM_API_KEY },
                        { "files", files_string },
                        { "body", body },
                        { "type", type },
                        { "password", password },
                        { "expiry_days", Expire_Textbox.Text },
                        { "subject", subject },
                        { "emails", To_email_address_string },
                        { "ccs", CC_email_address_string },
                        { "bccs", BCC_email_address_string },
                        { "hint", hint },
                        { "use_last_password",Convert.ToString(User_Last_Password_Check.IsChecked).ToLower() }
                    };

                    WriteToErrorLog("Starting Get Content", "No Error");

                    // FormUrlEncodedContent percent-encodes each key and value, so the HTML body
                    // and the password can contain any characters.
                    var content = new FormUrlEncodedContent(values);

                    //Start HTTP Client
                    var client = new HttpClient();
                    WriteToErrorLog("Start HTTP Client", "No Error");
                    // The call blocks on .Result, so the window waits for the server before going
                    // on; any status other than 200 throws into the outer catch.
                    var response = client.PostAsync(PARAM_URL + "/API/OutlookAddIn", content).Result;
                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        WriteToErrorLog("Bad Response Code", "Error");
                        Console.WriteLine("Some went wrong");
                        throw new HttpRequestException("Unexpected response status: " + response.StatusCode);
                    }

                    String responseString = response.Content.ReadAsStringAsync().Result;

                    WriteToErrorLog(responseString, "Response, No Error");

                    JavaScriptSerializer oJS = new JavaScriptSerializer();
                    // The reply must be a flat JSON object whose values deserialize as strings; a
                    // missing "success" or "link" key throws KeyNotFoundException into the outer
                    // catch.
                    Dictionary<string, string> o = oJS.Deserialize<Dictionary<string, string>>(responseString);

                    // Any success value other than "1" shows the server's "message" field and
                    // leaves the mail unchanged.
                    if (o["success"].ToString() == "1")
                    {

                        String encrypt_link = o["link"].ToString();

                        String file_list = "";
                        String files_attached = "0 Files Attached";
                        int file_count = 0;

                        this.EncrypterProgress.Dispatcher.Invoke(() => EncrypterProgress.Value = 75, System.Windows.Threading.DispatcherPriority.Background);
                        WriteToErrorLog("Starting Creating List", "No Error");
                        foreach (var file in files)
                        {
                            if(Show_File_Names_Check.IsChecked == false)
                            {
                                // This overwrites Title on the FileItem objects in the shared
                                // list, so the hidden text stays on those entries after this call.
                                file.Title = "Hidden, Click link to view";
                            }
                            // Each file becomes one table row with its title on the left and a
                            // size from GetFileSize on the right, such as "1.5 KB".
                            file_list = file_list + "<tr style='background-color: white; font-size: 0.8em;'><td style='padding-top: 5px; padding-bottom: 5px; padding-left: 20px;'>" + file.Title + "<div style='float: right; display: inline;' align='right'>" + GetFileSize(file.size) + "</div></td></tr>";
                            file_count++;
                        }

                        String expires_string = "";

                        WriteToErrorLog("Checking Expire Date", "No Error");
                        //Calculate the expires Date
                        if (Convert.ToInt32(Expire_Textbox.Text) > 0)
                        {

                            // The expiry box holds only digits and is known to be non-empty by
                            // now. A value of 7 prints today's date plus seven days as yyyy-MM-dd,
                            // and 0 leaves the expiry text out, while a number too large for Int32
                            // throws into the outer catch.
                            DateTime date = DateTime.Now;
                            date = date.AddDays(Convert.ToInt32(Expire_Textbox.Text));

                            expires_string = "Expires " + date.ToString("yyyy-MM-dd");
                        }

                        // The row label follows the count: 0 Files, 1 File or N Files Attached.
                        if (file_count == 1)
                        {
                            files_attached = "1 File Attached";
                        }
                        else if (file_count > 1)
                        {
                            files_attached = file_count + " Files Attached";
                        }

                        WriteToErrorLog("Checking Expire Date 2", "No Error");

                        // A registry value of a type other than string makes the cast throw. The
                        // catch then keeps the colours and text assigned before the failing read,
                        // either the field defaults or the values already read.
                        try
                        {
                            //retrieve style settings
                            body_color = (String)Registry.GetValue(PARAM_REG_PATH, "OutlookTitleColourDefault", "green");
                            title_text = (String)Registry.GetValue(PARAM_REG_PATH, "OutlookTitleTextDefault", "EvteTro Portal");
                            title_text_color = (String)Registry.GetValue(PARAM_REG_PATH, "OutlookTitleTextColourDefault", "white");
                        }
                        catch (Exception) { }

                        // The card is a fixed-width table with a title row (title text, expiry on
                        // the right), a file-count row, one row per file, a link row pointing at
                        // encrypt_link and a footer. The title cell's inline background uses
                        // body_color, which overrides the thead's fixed colour.
                        string outputMessage = "<table width='500' cellspacing='0' cellpadding='10' border='0' style='border: 1px solid gray; border-top: 0px; font-family:calibri,helvetica,arial,sans-serif;'>" +
                                                    "<thead style='background-color:#0baf4d; color: white;'>" +
                                                        "<tr>" +
                                                            "<td style='font-weight: bold; font-size: 1.2em; background-color:"+body_color+"; color: "+ title_text_color + ";'>"+ title_text + " <span style='float: right;'>"+expires_string+"</span></td>" +
                                                        "</tr>" +
                                                    "</thead>" +
                                                    "<tbody>" +
                                                            "<tr>" +
                                                                "<td>"+ files_attached + "</td>" +
                                                            "</tr>" +
                                                            file_list +
                                                            "<tr style='background-color:gray; text-align: center;'>" +
                                                                "<td align='center'>" +
                                                                    "<table>" +
                                                                        "<tbody>" +
                                                                            "<tr>" +
                                                                                "<td width='100%' align='center' style='text-align:center;'>" +
                                                                                    "<a href='"+ encrypt_link + "' style='text-align:center; color:white; text-decoration:none; width: 100%;''>View / Download Encrypted Email</a>" +
                                                                                "</td>" +
                                                                            "</tr>" +
                                                                        "</tbody>" +
                                                                    "</table>" +
                                                                "</td>" +
                                                            "</tr>" +
                                                    "</tbody>" +
                                                    "<tfoot>" +
                                                        "<tr>" +
                                                            "<td style='font-size:12px; background-color:black; height:1px; line-height:1px; color: white;'>" +
                                                              "Encrypted With EvteTro Portal. An account is not required to view this encrypted email." +
                                                            "</td>" +
                                                       "</tr>  " +
                                                    "</tfoot>" +
                                                "</table>";

                        WriteToErrorLog("Before Body Overwrite", "No Error");

                        // When the body was not sent to the server, the original HTML is appended
                        // after the card so the recipient still sees it; otherwise only the card
                        // remains.
                        if (Encrypt_Email_Body_Check.IsChecked == false)
                        {
                            outputMessage += item.HTMLBody;
                        }

                        WriteToErrorLog("After Body Overwrite", "No Error");

                        // Only the HTML body of the open item is replaced and nothing is sent; the
                        // user still has to press Send in Outlook.
                        item.HTMLBody = outputMessage;

                        this.EncrypterProgress.Dispatcher.Invoke(() => EncrypterProgress.Value = 100, System.Windows.Threading.DispatcherPriority.Background);

                        // The window closes right after the message box is dismissed, and the log
                        // line and the overlay reset below still run on the closed window.
                        System.Windows.Forms.MessageBox.Show("Email successfully encrypted and secured.  You can now click the 'Send' button in the email to finish the sending process.");
                        this.Close();

                        WriteToErrorLog("Email Sent", "No Error");
                        
                    }
                    else
                    {
                        System.Windows.Forms.MessageBox.Show(o["message"].ToString());
                    }
                }
                else
                {
                    WriteToErrorLog(error_message, "Simple Error");
                    System.Windows.Forms.MessageBox.Show(error_message);
                }

                // Reached on every path that did not throw, including failed validation and a
                // server reply without success.
                WriteToErrorLog("Sent Email", "Success");
            }
            catch (Exception err)
            {
                // The full exception text goes only to the log file; the user sees a fixed support
                // message.
                WriteToErrorLog(err.ToString(), "Creation Error");
                System.Windows.Forms.MessageBox.Show("Error, Please contact support @ support@secure-mail.example");
            }

            // Runs after both the success and the error paths, so the overlay never stays visible
            // once the handler returns.
            this.EncryptingController.Dispatcher.Invoke(() => EncryptingController.Visibility = Visibility.Collapsed, System.Windows.Threading.DispatcherPriority.Background);
        }

        //copies the given HTML to the clipboard in the HTML clipboard format
        public void AddHyperlinkToClipboard(string html)
        {
            // Each placeholder is exactly ten characters, the same width as the zero-padded
            // numbers that replace it, so offsets measured before the replacement stay correct
            // afterwards.
            var header = "Version:1.0\r\nStartHTML:aaaaaaaaaa\r\nEndHTML:bbbbbbbbbb\r\nStartFragment:cccccccccc\r\nEndFragment:dddddddddd\r\n";

            var clipboardHtml = header + "<HTML><BODY><!--StartFragment -->" + html + "<!--EndFragment --></BODY></HTML>";

            // StartHTML is the header length because the HTML starts right after the header.
            var startHTML = header.Length.ToString().PadLeft(10, '0');

            // The fragment starts after the header plus the 33-character wrapper
            // "<HTML><BODY><!--StartFragment -->", so here it is 0000000138. The offsets count
            // UTF-8 bytes, the encoding the HTML format is stored in on the clipboard.
            var startFragment = (header + "<HTML><BODY><!--StartFragment -->").Length.ToString().PadLeft(10, '0');
            // EndFragment is the byte count up to the end of the given html, just before the
            // closing "<!--EndFragment -->" marker.
            var endFragment = Encoding.UTF8.GetByteCount(header + "<HTML><BODY><!--StartFragment -->" + html).ToString().PadLeft(10, '0');

            clipboardHtml = clipboardHtml.Replace("aaaaaaaaaa", startHTML);
            // EndHTML is the UTF-8 length of the whole string at this point. Swapping the first
            // placeholder kept the length the same, so this is already the final length.
            clipboardHtml = clipboardHtml.Replace("bbbbbbbbbb", Encoding.UTF8.GetByteCount(clipboardHtml).ToString().PadLeft(10, '0'));
            clipboardHtml = clipboardHtml.Replace("cccccccccc", startFragment);
            clipboardHtml = clipboardHtml.Replace("dddddddddd", endFragment);

            // Passing true for copy keeps the data on the clipboard after the application exits.
            System.Windows.Clipboard.SetDataObject(new System.Windows.DataObject(System.Windows.DataFormats.Html, clipboardHtml), true);
        }

        //this function writes to an error log located in the users documents called TALLEDEXOutlookErrorLog.txt.
        private static void WriteToErrorLog(String error, String errorMethod)
        {

            // The log lives in a fixed subfolder of the user's Documents folder, and every call
            // rebuilds that path.
            String documentsLoc = System.Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            documentsLoc = documentsLoc + "\\TALLEDEXOutlook";

            // CreateDirectory does nothing when the folder already exists, so calling it on every
            // write is harmless.
            System.IO.Directory.CreateDirectory(documentsLoc);
            documentsLoc = documentsLoc + "\\TALLEDEXOutlookErrorLog.txt";

            // A new log file first gets a one-line title, and the entry is then appended below it
            // by the block that follows.
            if (!File.Exists(documentsLoc))
            {
                File.Create(documentsLoc).Close(); //create the file

                using (StreamWriter sw = new StreamWriter(documentsLoc, true))
                {
                    sw.WriteLine("EvteTro Portal Error Log");
                }

            }

            if (File.Exists(documentsLoc))
            {

                // Write to our file

                using (StreamWriter sw = new StreamWriter(documentsLoc, true))
                {
                    // Entries hold only the time of day, with no date, in the form "time ~ method
                    // ~ text". Many callers pass progress notes with "No Error", so the file is
                    // also a step trace.
                    string currentTime = DateTime.Now.ToString("h:mm:ss tt"); //get time format we want
                    sw.WriteLine(currentTime +" ~ "+ errorMethod + " ~ " + error); //write the error
                }
            }
        }

        private string GetFileSize(string bytes_string)
        {
            // The size string comes from the upload reply and must parse as an Int32; anything
            // else makes Convert.ToInt32 throw.
            Int32 bytes = Convert.ToInt32(bytes_string);
            string[] sizes = { "Bytes", "KB", "MB", "GB", "TB" };
            // Zero is handled before the logarithm, whose result at zero would be negative
            // infinity.
            if (bytes == 0)
            {
                return "0 Bytes";
            }
            // The unit index is the floor of log base 1024. For 500 bytes it is 0, giving "500
            // Bytes"; for 1536 bytes it is 1. An Int32 is always below 1024 to the fourth power,
            // so the index stays at 3 or less and "TB" is never used.
            Int32 i = Convert.ToInt32(Math.Floor(Math.Log(bytes) / Math.Log(1024)));

            // The value is divided by 1024 to the index and rounded to two decimals, so 1536
            // becomes 1.5 and shows as "1.5 KB".
            return Math.Round(bytes / Math.Pow(1024, i), 2) + " " + sizes[i];
        }

        //receives a textbox box change event, if the input is good then let it continue, else revert to last good input then return false
        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Only Expire_Textbox is read, whichever box raised the event.
            String input = Expire_Textbox.Text;
            if (!IsTextAllowed(input))
            {
                System.Windows.MessageBox.Show("Only numbers are allowed in this box.");
                // Only the last character is dropped, on the assumption that the bad one was typed
                // at the end; an input of one character is reset to "0".
                if (input.Length > 1)
                {
                    input = input.Substring(0, input.Length - 1);
                }
                else
                {
                    input = "0";
                }
                // Assigning Text raises TextChanged again, so the result is checked once more. A
                // pasted "1a2" becomes "1a", which fails again and becomes "1", showing the
                // message each time.
                Expire_Textbox.Text = input;
                return;
            }
        }

        //opens a file dialog, after they click ok then begin encryption
        private void Add_File_Button_Click(object sender, RoutedEventArgs e)
        {
            // Several files can be picked at once, and each one is uploaded separately.
            System.Windows.Forms.OpenFileDialog fileDialog = new System.Windows.Forms.OpenFileDialog();
            fileDialog.Multiselect = true;


            if (fileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // The upload runs on a separate task so the dialog stays responsive. The file
                // dialog is passed along only so the task can read FileNames.
                Task task = new Task(() => UploadFiles(fileDialog));

                task.Start();
            }
        }

        //uploads all the files, dissalows the user from clicking the encrypt button to prevent errors with encryption and shows a progress bar
        private void UploadFiles(System.Windows.Forms.OpenFileDialog fileDialog)
        {
            // The flag and the disabled Encrypt button together stop encryption from starting
            // until every selected file has been handled.
            is_encrypting = true;
            this.EncryptButton.Dispatcher.Invoke(() => EncryptButton.IsEnabled = false, System.Windows.Threading.DispatcherPriority.Background);
            this.Encrypting.Dispatcher.Invoke(() => Encrypting.Content = "Encrypting...", System.Windows.Threading.DispatcherPriority.Background);

            this.EncryptingController.Dispatcher.Invoke(() => EncryptingController.Visibility = Visibility.Visible, System.Windows.Threading.DispatcherPriority.Background);


            // Integer division gives each file an equal whole-number share of the bar. With 3
            // files each step is 33, so the bar ends at 99, not 100.
            int file_progress_total = 100 / fileDialog.FileNames.Length; //this gets the total amount that the progress will go up every time they add a file

            int current_progress = 0; //for the progress bar
            this.EncrypterProgress.Dispatcher.Invoke(() => EncrypterProgress.Value = current_progress, System.Windows.Threading.DispatcherPriority.Background);
            //This loos through each file in the list and uploads them to evtetro portal, then after they are uploaded it adds them to the file list box and presents the file in the talledex add-in dialog
            try
            {
                foreach (string filePath in fileDialog.FileNames)
                {
                    // One client is created and disposed per file. The key and action go in the
                    // query string, not in the form body.
                    using (MyWebClient client = new MyWebClient())
                    {
                        client.QueryString.Add("api_key", PARAM_API_KEY);
                        client.QueryString.Add("action", "UploadFile");
                        Uri uri = new Uri(PARAM_URL + "/API/OutlookAddIn");

                        // The call blocks this background thread until the server replies, and the
                        // reply body comes back as raw bytes.
                        byte[] result = client.UploadFile(uri, filePath);

                        //uploads the file and then returns a id and a title of the file that is uploaded into the list box
                        JavaScriptSerializer oJS = new JavaScriptSerializer();
                        // The reply is decoded as ASCII and must be a flat JSON object of strings.
                        // It needs an "id" key, and then "file_size" too, or the lookup throws.
                        Dictionary<string, string> o = oJS.Deserialize<Dictionary<string, string>>(Encoding.ASCII.GetString(result));
                        // Only the file name, without its folder, is kept as the title shown in
                        // the list and on the link card.
                        if (o.ContainsKey("id"))
                        {
                            string file_id = o["id"].ToString();
                            string file_size = o["file_size"].ToString();
                            files.Add(new FileItem { Title = System.IO.Path.GetFileName(filePath), id = file_id, size = file_size });

                            // The source is set to null and then back again because a plain List
                            // raises no change notifications, so the ListBox only picks up the new
                            // item when it is rebound.
                            this.File_List_Box.Dispatcher.Invoke(() => File_List_Box.ItemsSource = null, System.Windows.Threading.DispatcherPriority.Background);
                            this.File_List_Box.Dispatcher.Invoke(() => File_List_Box.ItemsSource = files, System.Windows.Threading.DispatcherPriority.Background);
                            this.File_List_Box.Dispatcher.Invoke(() => File_List_Box.InvalidateArrange(), System.Windows.Threading.DispatcherPriority.Background);
                            this.File_List_Box.Dispatcher.Invoke(() => File_List_Box.UpdateLayout(), System.Windows.Threading.DispatcherPriority.Background);
                        }
                        else
                        {
                            throw new InvalidOperationException("The file could not be uploaded.");
                        }
                    }

                    // The list is rebound again after each file, then the progress bar is advanced
                    // by one step.
                    this.File_List_Box.Dispatcher.Invoke(() => File_List_Box.ItemsSource = null, System.Windows.Threading.DispatcherPriority.Background);
                    this.File_List_Box.Dispatcher.Invoke(() => File_List_Box.ItemsSource = files, System.Windows.Threading.DispatcherPriority.Background);
                    this.File_List_Box.Dispatcher.Invoke(() => File_List_Box.InvalidateArrange(), System.Windows.Threading.DispatcherPriority.Background);
                    this.File_List_Box.Dispatcher.Invoke(() => File_List_Box.UpdateLayout(), System.Windows.Threading.DispatcherPriority.Background);

                    current_progress += file_progress_total;
                    this.EncrypterProgress.Dispatcher.Invoke(() => EncrypterProgress.Value = current_progress, System.Windows.Threading.DispatcherPriority.Background);
                }
            }
            catch (Exception err)
            {
                // A failed upload or a reply without an id stops the loop. The files uploaded so far
                // stay in the list, and the lines below unlock the encrypt button again.
                WriteToErrorLog(err.ToString(), "Upload Error");
                System.Windows.Forms.MessageBox.Show("Error, Please contact support @ support@secure-mail.example");
            }

            this.EncryptingController.Dispatcher.Invoke(() => EncryptingController.Visibility = Visibility.Collapsed, System.Windows.Threading.DispatcherPriority.Background);
            this.EncryptButton.Dispatcher.Invoke(() => EncryptButton.IsEnabled = true, System.Windows.Threading.DispatcherPriority.Background);
            is_encrypting = false;
        }

        //deletes a file used incase they wanted to upload a different file in its place and also for the cleanup of the x
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The clicked button's DataContext, converted to a string, is taken as the file id
            // that is matched against FileItem.id below.
            Button b = e.OriginalSource as Button;
            string id = b.DataContext.ToString();

            // The server delete happens first. If it fails, the error is shown and the local list
            // is left unchanged.
            try
            {
                DeleteFile(id);
            }
            catch (Exception err)
            {
                WriteToErrorLog(err.ToString(), "Delete Error");
                System.Windows.Forms.MessageBox.Show("Error, Please contact support @ support@secure-mail.example");
                return;
            }



            // Every entry with that id is removed, and files becomes a new list, which the
            // rebinding below shows.
            files = files.Where(file => file.id != id).ToList();
            this.File_List_Box.Dispatcher.Invoke(() => File_List_Box.ItemsSource = null, System.Windows.Threading.DispatcherPriority.Background);
            this.File_List_Box.Dispatcher.Invoke(() => File_List_Box.ItemsSource = files, System.Windows.Threading.DispatcherPriority.Background);
            this.File_List_Box.Dispatcher.Invoke(() => File_List_Box.InvalidateArrange(), System.Windows.Threading.DispatcherPriority.Background);
            this.File_List_Box.Dispatcher.Invoke(() => File_List_Box.UpdateLayout(), System.Windows.Threading.DispatcherPriority.Background);
        }

        //deletes the file
        private void DeleteFile(String id)
        {
            // The same endpoint is used with action DeleteFile and the file id as a form field.
            var values = new Dictionary<string, string>
            {
                { "action", "DeleteFile" },
                { "id", id },
                { "api_key", PARAM_API_KEY }
            };

            var content = new FormUrlEncodedContent(values);
            var client = new HttpClient();
            var response = client.PostAsync(PARAM_URL + "/API/OutlookAddIn", content).Result;
            // Only a non-200 status makes this throw, and callers catch that to show the support
            // message.
            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                Console.WriteLine("Some went wrong");
                throw new HttpRequestException("Unexpected response status: " + response.StatusCode);
            }

            String responseString = response.Content.ReadAsStringAsync().Result;
            JavaScriptSerializer oJS = new JavaScriptSerializer();
            Dictionary<string, string> o = oJS.Deserialize<Dictionary<string, string>>(responseString);
        }


        //Decrypts the stored api key
        public static String Decrypt(String encryptedText)
        {
            // The input is Base64 text as produced by Encrypt, and a string that is not valid
            // Base64 throws here.
            byte[] cipherBytes = Convert.FromBase64String(encryptedText);

            var decryptor = CreateTransform(false);
            var memoryStream = new MemoryStream(cipherBytes);
            var cryptoStream = new CryptoStream(memoryStream, decryptor, System.Security.Cryptography.CryptoStreamMode.Read);
            // The output buffer is as long as the ciphertext. With no padding mode the plaintext
            // has the same length, and the NULs are trimmed when the result is decoded.
            byte[] plainBytes = new byte[cipherBytes.Length];

            int decryptedCount = cryptoStream.Read(plainBytes, 0, plainBytes.Length);
            memoryStream.Close();
            cryptoStream.Close();

            // Trimming trailing NULs removes the zero padding Encrypt added, so "abc" encrypted
            // and decrypted comes back as "abc".
            return Encoding.UTF8.GetString(plainBytes, 0, decryptedCount).TrimEnd("\0".ToCharArray());
        }

        //Encrypts the api key to store, the inverse of Decrypt
        public static String Encrypt(String plainText)
        {
            // The text is zero-padded to whole 16-byte blocks, the NULs that Decrypt trims.
            byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
            // PaddingMode.None needs whole 16-byte blocks, so the length is rounded up: 20 bytes
            // become 32 and 16 stay 16.
            Array.Resize(ref plainBytes, (plainBytes.Length + 15) / 16 * 16);

            var encryptor = CreateTransform(true);
            return Convert.ToBase64String(encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length));
        }

        //the cipher that Encrypt and Decrypt share
        private static ICryptoTransform CreateTransform(bool encrypt)
        {
            // The 32-byte key is derived with PBKDF2 from the fixed password and salt strings, so
            // Encrypt and Decrypt always use the same key.
            byte[] keyBytes = new Rfc2898DeriveBytes(PasswordHash, Encoding.ASCII.GetBytes(SaltKey)).GetBytes(32);
            // RijndaelManaged uses a 128-bit block by default, and CBC mode needs the IV to be
            // that same 16 bytes long.
            var symmetricKey = new RijndaelManaged() { Mode = System.Security.Cryptography.CipherMode.CBC, Padding = PaddingMode.None };

            // The IV comes from the ASCII bytes of VIKey, so that string has to encode to exactly
            // 16 bytes.
            return encrypt ? symmetricKey.CreateEncryptor(keyBytes, Encoding.ASCII.GetBytes(VIKey)) : symmetricKey.CreateDecryptor(keyBytes, Encoding.ASCII.GetBytes(VIKey));
        }

        /// <summary>
        /// These three strings decide the key and IV, and changing any of them makes earlier stored
        /// keys impossible to decrypt.
        /// </summary>
        private static readonly string PasswordHash = "PASSWORD_HASH_PLACEHOLDER";
        private static readonly string SaltKey = "SALT_KEY_PLACEHOLDER";
        private static readonly string VIKey = "IV_PLACEHOLDER16";
        //END

        //POP-UP ACTIONS

        //LOGOUT MENU ACTION - Logs out and opens login
        private void Logout_Click(object sender, RoutedEventArgs e)
        {
            // The stored key and its expiry value are both cleared, so the next constructor run
            // reads an empty key.
            PARAM_API_KEY = "";
            Registry.SetValue(PARAM_REG_PATH, "OutlookPluginKey", PARAM_API_KEY);
            Registry.SetValue(PARAM_REG_PATH, "OutlookPluginKeyExpire", "");
            this.Close();
            // A new Login window opens after this one closes.
            Login login = new Login();
            login.Show();
        }

        //EXIT MENU ACTION - closes the window
        private void AppExit_Click(object sender, RoutedEventArgs e)
        {
            // Exit deletes every upload from the server before closing the window. Logout does
            // not. A failed delete is shown, and the window still closes.
            try
            {
                // The first failed delete ends the loop, so later files are not tried.
                foreach(var file in files)
                {
                    DeleteFile(file.id);
                }
            }
            catch (Exception err)
            {
                WriteToErrorLog(err.ToString(), "Delete Error");
                System.Windows.Forms.MessageBox.Show("Error, Please contact support @ support@secure-mail.example");
            }
            this.Close();
        }

        //Settings MENU ACTION - opens new settings window
        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            // The settings window opens without blocking, and this window stays open beside it.
            Settings settings = new Settings();
            settings.Show();
        }
        //END

        //this checks if your setting the use last password or not and shows a popup
        private void User_Last_Password_Check_Click(object sender, RoutedEventArgs e)
        {
            // The option needs exactly one To address, which is resolved the same way as in
            // EncryptButton_Click but with no fallback parsing.
            if (User_Last_Password_Check.IsChecked == true)
            {
                try
                {
                    bool goodToGo = true;
                    String errorMessage = "";
                    //get the information required

                    Inspector inspector = Globals.ThisAddIn.Application.ActiveInspector();
                    MailItem item = inspector.CurrentItem;

                    var recipients = item.Recipients;

                    String To_email_address_string = "";

                    String ToEm = item.To;

                    // Only recipients whose display name appears in the To string are collected,
                    // and CC and BCC entries are ignored here.
                    foreach (Recipient recipient in recipients)
                    {
                        Outlook.PropertyAccessor pa = recipient.PropertyAccessor;

                        string SMTPAddress = pa.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x39FE001E").ToString();

                        if (ToEm.Contains(recipient.Name))
                        {
                            To_email_address_string = To_email_address_string + SMTPAddress + "~";
                        }
                    }
                

                    if(To_email_address_string.Length > 0)
                    {
                        To_email_address_string = To_email_address_string.Remove(To_email_address_string.Length - 1);
                    }

                    //checks to make sure only 1 email address is there
                    if (To_email_address_string.Contains("~"))
                    {
                        // A "~" left after the trailing one has been removed means two or more
                        // addresses were collected.
                        goodToGo = false;
                        errorMessage += "Use Last Password can only be used when sending to a single email address. \n";
                    }

                    // An empty list means no To recipient could be matched.
                    if(To_email_address_string.Length == 0)
                    {
                        goodToGo = false;
                        errorMessage += "You must set the emails in outlook before checking this off. \n";
                    }

                    if (goodToGo == true)
                    {

                        // The server is asked for the hint and length of the password last used
                        // for this one address.
                        var values = new Dictionary<string, string>
                    {
                        { "action", "UseLastPassword" },
                        { "api_key", PARAM_API_KEY },
                        { "email", To_email_address_string }
                    };

                    var content = new FormUrlEncodedContent(values);
                    var client = new HttpClient();
                    var response = client.PostAsync(PARAM_URL + "/API/OutlookAddIn", content).Result;
                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        Console.WriteLine("Some went wrong");
                        throw new HttpRequestException("Unexpected response status: " + response.StatusCode);
                    }

                    String responseString = response.Content.ReadAsStringAsync().Result;

                        dynamic responseObj;
                        try
                        {
                            // The reply is read as a dynamic JSON object, and a parse or
                            // conversion failure falls into the catch below.
                            responseObj = JsonConvert.DeserializeObject(responseString);
                            Hint_Textbox.Text = Convert.ToString(responseObj.password_hint);

                            // The boxes get a random string of the stored password's length, built
                            // by RandomString. It passes the non-empty and matching checks, and
                            // EncryptButton_Click sends it with use_last_password set to "true".
                            String password = RandomString(Convert.ToInt32(responseObj.password_length));

                            Password_Textbox.Password = password;
                            Confirm_Password_Textbox.Password = password;

                            // Both password boxes are locked so the random value cannot be edited
                            // while the option is on.
                            Password_Textbox.IsEnabled = false;
                            Confirm_Password_Textbox.IsEnabled = false;
                        }
                        catch (Exception)
                        {
                            // On failure the hint and both boxes are cleared, the boxes are
                            // unlocked and the option is unchecked. Setting IsChecked in code does
                            // not raise Click again.
                            System.Windows.MessageBox.Show("Unable to find a last password, please make sure you have sent an email to this address before.");

                            Hint_Textbox.Text = "";
                            Password_Textbox.Password = "";
                            Confirm_Password_Textbox.Password = "";

                            Password_Textbox.IsEnabled = true;
                            Confirm_Password_Textbox.IsEnabled = true;

                            User_Last_Password_Check.IsChecked = false;
                        }
                    }
                    else
                    {
                        System.Windows.MessageBox.Show(errorMessage);
                        User_Last_Password_Check.IsChecked = false;
                        return;
                    }
                }
                catch (Exception err)
                {
                    // The recipients could not be read or the server could not be asked, so the option
                    // is unchecked and the boxes are left as they are.
                    WriteToErrorLog(err.ToString(), "Last Password Error");
                    System.Windows.Forms.MessageBox.Show("Error, Please contact support @ support@secure-mail.example");
                    User_Last_Password_Check.IsChecked = false;
                }
            }

            else
            {
                // Unchecking the option always clears the hint and both passwords, including any
                // the user typed in before turning it on.
                Hint_Textbox.Text = "";
                Password_Textbox.Password = "";
                Confirm_Password_Textbox.Password = "";

                Password_Textbox.IsEnabled = true;
                Confirm_Password_Textbox.IsEnabled = true;


                User_Last_Password_Check.IsChecked = false;
            }
        }

        //This will generate a ransom password to place in the boxes if you want to use the same password as last time
        private static RandomNumberGenerator random = RandomNumberGenerator.Create();
        public static string RandomString(int length)
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            // Each of the length positions draws its own character from the 36 uppercase letters
            // and digits, so length 3 takes three separate draws.
            return new string(Enumerable.Repeat(chars, length)
              .Select(s => s[RandomIndex(s.Length)]).ToArray());
        }

        //picks a random index below the given count
        private static int RandomIndex(int count)
        {
            byte[] bytes = new byte[4];
            random.GetBytes(bytes);
            // Four random bytes become an unsigned 32-bit number, and its remainder by count gives
            // an index from 0 to count minus 1.
            return (int)(BitConverter.ToUInt32(bytes, 0) % (uint)count);
        }

        //This checks to see if it is a valid email or not. we are not using TO. test_email.Address because we have no idea what the user originaly entered in
        //so we want to check the user input
        public static bool IsValidEmail(string email)
        {
            try
            {
                // MailAddress throws on null, empty or malformed input, and the catch turns that
                // into false.
                var addr = new System.Net.Mail.MailAddress(email);
                // The parsed address must equal the input exactly, so a string with a display
                // name, such as Name followed by an address in angle brackets, parses but is
                // rejected.
                return addr.Address == email;
            }
            catch
            {
                // A bare catch turns every exception from the parse into a plain false.
                return false;
            }
        }
    }
}
