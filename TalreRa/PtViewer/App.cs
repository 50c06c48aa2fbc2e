using System;
using System.Windows;
using DRABEVEX.Services;
using DRABEVEX.Services.Core.Configurations;
using RALNONIA;
using SELVAVO.Core;
using TalreRa;
using TalreRa.Core;

namespace PtViewer
{
    /// <summary>
    /// The viewer's start (TalreRa.exe "file.idgard"): shows the loading window, asks for the
    /// offline password when the file lies in an offline box, and opens the file. It holds what
    /// the storage calls read, and runs a plain WPF Application.
    /// </summary>
    public static class App
    {
        /// <summary>The offline password typed into OfflinePasswordBox.</summary>
        public static string OfflinePassword;

        /// <summary>The secret that GenerateIK appends to the key text.</summary>
        public static string SecretStore;

        [STAThread]
        public static int Main(string[] args)
        {
            var application = new Application();
            application.Startup += async (sender, e) =>
            {
                try
                {
                    var path = e.Args[0];

                    // The main program holds the keys in memory; this process takes them from
                    // what it stored: the secret store and rid in App_Settings, the client secret
                    // of a stored session in the UI settings.
                    SecretStore = SqliteConnection.AppSetting.ptstore;
                    StorageUtilities.EncryptionKey = StorageUtilities.GenerateIK();
                    DrabevexService.ClientSecret = SqliteConnection.Get_UI_Settings<byte[]>(DrabevexService.ClientSecretSetting);

                    new MainWindow(e.Args).Show();

                    if (await OfflineBoxes.IsBoxOffline(path))
                        new OfflinePasswordBox().ShowDialog();

                    await FileViewer.OpenEncyptedFile(path);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, ConfigManager.AppTitle);
                    application.Shutdown(1);
                }
            };
            return application.Run();
        }
    }
}
