/*
 * Window that collects the offline password into App.OfflinePassword, which StorageUtilities
 * hashes into the offline-box key. Labels are German when the culture's display name contains
 * "germany", and come from resources otherwise. Okay only hides the window, so the program carries
 * on, while closing it ends the process.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DRABEVEX.Services.Core.Configurations;

namespace TalreRa
{
    /// <summary>
    /// Interaction logic for OfflinePasswordBox.xaml
    /// </summary>
    public partial class OfflinePasswordBox : Window
    {
        public OfflinePasswordBox()
        {
            InitializeComponent();

            // The check is on the lower-cased display name: "German (Germany)" matches, but
            // "German (Austria)" does not.
            if (CultureInfo.CurrentCulture.DisplayName.ToLower().Contains("germany"))
                this.Title = ConfigManager.AppTitle + " Verschlüsselte Boxen";
            else 
                this.Title = ConfigManager.AppTitle + " " + Properties.Resources.String_Encrypted_Box;

            var bc = new BrushConverter();
            // The configured colour text is parsed by BrushConverter, for example "#FF0000"; text
            // it cannot parse throws in the constructor.
            btnOkay.Background = (Brush)bc.ConvertFrom(ConfigManager.AppColor);

            if (CultureInfo.CurrentCulture.DisplayName.ToLower().Contains("germany"))
                tbOfflinePasswordMessage.Text = "Offline Passwort bitte eingeben";
            else
                tbOfflinePasswordMessage.Text = Properties.Resources.tbEnterOfflinePassword;

            if (CultureInfo.CurrentCulture.DisplayName.ToLower().Contains("germany"))
                this.passwordWatermarked.Text = "Passwort";
            else
                this.passwordWatermarked.Text = Properties.Resources.tbPassword;

            if (CultureInfo.CurrentCulture.DisplayName.ToLower().Contains("germany"))
                btnOkay.Content = "Okay";
            else
                btnOkay.Content = "Okay";

            txtPasswordBox.Focus();
        }

        /// <summary>
        /// Any key but Return hides the error text. Any key except Tab, CapsLock and Escape hides
        /// the watermark.
        /// </summary>
        private void txtPasswordBox_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return)
                tbError.Visibility = Visibility.Hidden;

            if (!e.Handled && e.Key != Key.Tab && e.Key != Key.CapsLock && e.Key != Key.Escape)
                passwordWatermarked.Visibility = Visibility.Hidden;
        }

        private void txtoldPasswordBox_KeyDown(object sender, KeyEventArgs e)
        {
        }

        private void txtoldPasswordBox_KeyUp(object sender, KeyEventArgs e)
        {
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            // Every offline encrypt or decrypt call rebuilds its key from this value, so it must
            // be set before an offline box file is decrypted.
            PtViewer.App.OfflinePassword = txtPasswordBox.Password;

            // Hide, not Close, because the Closed handler ends the process.
            this.Hide();
        }

        private void btnClose_Menu_Click(object sender, RoutedEventArgs e)
        {

        }

        private void txtPasswordBox_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                // Reads the password as it stands when the key goes down, before that key's input
                // is added.
                passwordWatermarked.Visibility = (!string.IsNullOrEmpty(txtPasswordBox.Password)) ? Visibility.Collapsed : Visibility.Visible;
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Any close, including the title bar's button, ends the whole program.
            Environment.Exit(0);
        }
    }
}
