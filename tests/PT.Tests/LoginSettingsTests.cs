/*
 * Tests for the login program's helpers, each run against the fresh scratch database that
 * TestEnvironment prepares. ProxySettingsManager turns the stored proxy values into the shared
 * ProxySettings.Instance, or null when no proxy is wanted. It also reads the port and resets every
 * option. Further tests cover multi-user mode read from the UI settings and the saving of a login
 * result together with the client secret.
 */
using System.IO;
using DRABEVEX.Services.Core.Configuration;
using DRABEVEX.Services.Services;
using IDGARDLOGIN.Core.Configuration;
using RALNONIA;
using RALNONIA.Factories;
using Xunit;

namespace PT.Tests
{
    /// <summary>The login program's settings helpers, on a database in a temporary folder.</summary>
    public class LoginSettingsTests : TestEnvironment
    {
        [Fact]
        public void ProxySettingsManager_GivesNoProxyAsNullAndCopiesEverythingElse()
        {
            ProxySettingsManager.NoProxy = true;
            // With NoProxy set, the manager returns null instead of any settings object.
            Assert.Null(ProxySettingsManager.InitializeIdgardProxySettings());

            ProxySettingsManager.NoProxy = false;
            ProxySettingsManager.IsProxyAttached = true;
            ProxySettingsManager.ProxyAddress = "proxy.local";
            ProxySettingsManager.ProxyPort = 3128;
            ProxySettingsManager.IsProxyPasswordRequired = true;
            ProxySettingsManager.ProxyUsername = "ann";
            ProxySettingsManager.ProxyPassword = "secret";
            try
            {
                // Returns the shared instance itself with every stored value copied onto it.
                var proxy = ProxySettingsManager.InitializeIdgardProxySettings();

                Assert.Same(ProxySettings.Instance, proxy);
                Assert.True(proxy.IsProxyAttached);
                Assert.Equal("proxy.local", proxy.ProxyAddress);
                Assert.Equal(3128, proxy.ProxyPort);
                Assert.True(proxy.IsProxyPasswordRequired);
                Assert.Equal("ann", proxy.ProxyUsername);
                Assert.Equal("secret", proxy.ProxyPassword);
            }
            finally
            {
                // The other tests share ProxySettings.Instance and go without a proxy.
                ProxySettings.Instance.IsProxyAttached = false;
            }
        }

        [Fact]
        public void ProxySettingsManager_PortReadsZeroWhenEmptyAndEightyAfterAReset()
        {
            ProxySettingsManager.NoProxy = false;
            // The raw stored port text is emptied, and an empty port then reads as 0.
            ProxySettingsManager.setting.proxy_port = "";
            Assert.Equal(0, ProxySettingsManager.ProxyPort);

            ProxySettingsManager.IsProxyAttached = true;
            // ResetAllOptions sets the port to 80, clears the attached flag, the address and
            // NoProxy.
            ProxySettingsManager.ResetAllOptions();

            Assert.Equal(80, ProxySettingsManager.ProxyPort);
            Assert.False(ProxySettingsManager.IsProxyAttached);
            Assert.Equal(string.Empty, ProxySettingsManager.ProxyAddress);
            Assert.False(ProxySettingsManager.NoProxy);
        }

        [Fact]
        public void MultiUserModeFollowsTheStoredSetting()
        {
            var settings = new UI_SettingsService(new SettingsPersistenceServiceFactory());
            Assert.False(settings.MultiUserMode);

            // The same service instance then reports true, so MultiUserMode reads the stored value
            // on each access.
            SqliteConnection.Set_UI_Settings("UI_Settings_MultiUserMode", true);

            Assert.True(settings.MultiUserMode);
        }
    
        [Fact]
        public void AStoredLoginKeepsTheClientSecretWhereTheViewerReadsIt()
        {
            // The static client secret is set before the save, so that SaveUserLoginInfoToDatabase
            // stores it.
            DRABEVEX.Services.DrabevexService.ClientSecret = new byte[] { 1, 2, 3 };

            IDGARDLOGIN.Core.DBOperations.SaveUserLoginInfoToDatabase("ann.example",
                new DRABEVEX.Services.Core.Objects.LoginResult { UserID = "u-1", SessionID = "s-1", ClientToken = "t-1" },
                new DRABEVEX.Services.Core.DTO.Json.UserTypeRespJsonParam { UserType = "EMPLOYEE" });

            // The secret is stored as a UI setting under ClientSecretSetting and reads back as the
            // same bytes.
            Assert.Equal(new byte[] { 1, 2, 3 }, SqliteConnection.Get_UI_Settings<byte[]>(DRABEVEX.Services.DrabevexService.ClientSecretSetting));
            // The user type from the response is written to the type column of the user's row.
            Assert.Equal("EMPLOYEE", Query(SqliteConnection.CurrentFullpathDatabaseEnforced, "SELECT type FROM User_Info WHERE rid = 'ann.example'"));
        }
    }
}
