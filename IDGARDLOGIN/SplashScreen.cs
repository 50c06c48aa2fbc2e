/*
 * Shows a borderless, fixed-size 360 by 200 window with the configured product name centred, and
 * closes it after two seconds.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DRABEVEX.Services.Core.Configurations;

namespace IDGARDLOGIN
{
    /// <summary>
    /// The start screen: the product name for two seconds.
    /// </summary>
    public class SplashScreen : Window
    {
        public SplashScreen()
        {
            Width = 360;
            Height = 200;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Content = new TextBlock { Text = ConfigManager.AppTitle, FontSize = 28, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            var timer = new DispatcherTimer { Interval = System.TimeSpan.FromSeconds(2) };
            // Stopping the timer first keeps it from ticking again on the closed window.
            timer.Tick += (sender, e) => { timer.Stop(); Close(); };
            timer.Start();
        }
    }
}
