/*
 * Builds a dialog with the backup recommendation and an OK button. When opened at sign-in, it also
 * shows a "do not show again" box. If that box is checked, OK saves true under the signed-in
 * user's setting, which StorageUtilities.GetDoNoShowSetting reads back.
 */
using System.Windows;
using System.Windows.Controls;
using DRABEVEX.Services;
using DRABEVEX.Services.Core.Configurations;
using IDGARDLOGIN.Core;
using RALNONIA;

namespace IDGARDLOGIN.View
{
    /// <summary>
    /// Recommends a local backup of the box folders; offered at sign-in, it can be turned off for
    /// the user ("do not show again").
    /// </summary>
    public class LocalBackupWindow : Window
    {
        public LocalBackupWindow(bool openedFromSettings)
        {
            Title = ConfigManager.AppTitle;
            Width = 400;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            var doNotShow = new CheckBox { Content = Properties.Resources.LocalBackup_DoNotShow, Margin = new Thickness(0, 10, 0, 0) };
            var close = new Button { Content = "OK", Width = 80, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0), IsDefault = true };
            close.Click += (sender, e) =>
            {
                // IsChecked is a bool?, so comparing with true treats null as unchecked; an
                // unchecked box writes nothing, so any earlier choice stays.
                if (doNotShow.IsChecked == true)
                    SqliteConnection.Set_UI_Settings(StorageUtilities.DoNotShowSettingOf(DrabevexService.userSession?.Username), true);
                Close();
            };

            var panel = new StackPanel { Margin = new Thickness(15) };
            panel.Children.Add(new TextBlock { Text = Properties.Resources.LocalBackup_Recommended, TextWrapping = TextWrapping.Wrap });
            // When opened from the settings, the box is left out and stays unchecked, so OK never
            // writes the setting.
            if (!openedFromSettings)
                panel.Children.Add(doNotShow);
            panel.Children.Add(close);
            Content = panel;
        }
    }
}
