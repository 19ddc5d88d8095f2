/*
 * Edits the add-in's default options, which are held as strings in the registry under
 * EncryptEmail.PARAM_REG_PATH. The constructor fills two checkboxes and three text boxes, falling
 * back to built-in defaults when a value is absent, and SaveButton_Click writes all five back
 * before closing.
 */
using System;
using System.Windows;
using Registry = Microsoft.Win32.Registry;

namespace OutlookAddIn2
{
    /// <summary>
    /// Interaction logic for Settings.xaml
    /// </summary>
    public partial class Settings : Window
    {
        //loads the stored defaults
        public Settings()
        {
            InitializeComponent();

            // Booleans are stored as the text Convert.ToString gives, "True" or "False", which
            // Convert.ToBoolean reads back without regard to case. A null returned when the key
            // itself is missing also reads as false.
            Request_Documents_Back_Check.IsChecked = Convert.ToBoolean((String)Registry.GetValue(EncryptEmail.PARAM_REG_PATH, "OutlookRequestDocumentsBackDefault", "false"));
            Show_File_Names_Check.IsChecked = Convert.ToBoolean((String)Registry.GetValue(EncryptEmail.PARAM_REG_PATH, "OutlookShowFileNamesDefault", "false"));
            Title_Colour_Textbox.Text = (String)Registry.GetValue(EncryptEmail.PARAM_REG_PATH, "OutlookTitleColourDefault", "green");
            Title_Text_Textbox.Text = (String)Registry.GetValue(EncryptEmail.PARAM_REG_PATH, "OutlookTitleTextDefault", "EvteTro Portal");
            Title_Text_Colour_Textbox.Text = (String)Registry.GetValue(EncryptEmail.PARAM_REG_PATH, "OutlookTitleTextColourDefault", "white");
        }

        //saves the defaults and closes the window
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so comparing it to true saves the indeterminate null
            // state as "False".
            Registry.SetValue(EncryptEmail.PARAM_REG_PATH, "OutlookRequestDocumentsBackDefault", Convert.ToString(Request_Documents_Back_Check.IsChecked == true));
            Registry.SetValue(EncryptEmail.PARAM_REG_PATH, "OutlookShowFileNamesDefault", Convert.ToString(Show_File_Names_Check.IsChecked == true));
            Registry.SetValue(EncryptEmail.PARAM_REG_PATH, "OutlookTitleColourDefault", Title_Colour_Textbox.Text);
            Registry.SetValue(EncryptEmail.PARAM_REG_PATH, "OutlookTitleTextDefault", Title_Text_Textbox.Text);
            Registry.SetValue(EncryptEmail.PARAM_REG_PATH, "OutlookTitleTextColourDefault", Title_Text_Colour_Textbox.Text);
            this.Close();
        }
    }
}
