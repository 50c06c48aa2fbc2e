/*
 * Runs a login window: it checks connectivity and input, runs the login call on a worker thread,
 * and acts on the returned status code. On success it builds a UserSession, creates the box
 * service, records the user type and maximum file size, and persists settings. It then publishes
 * the session through the static DrabevexService.userSession, which the constructor and
 * Window_Loaded both check. A two-factor status swaps the credential grid for a verification grid,
 * and submitting a code reruns the same login path with that code attached. Other handlers provide
 * an offline login against stored credentials, a sign-in-as-different-user reset that clears
 * stored user data and restores default settings, and links opened through Process.Start.
 */
using DRABEVEX.Services;
using DRABEVEX.Services.Contracts;
using DRABEVEX.Services.Core.Configurations;
using DRABEVEX.Services.Core.DTO.Json;
using DRABEVEX.Services.Core.Interfaces;
using DRABEVEX.Services.Core.Objects;
using DRABEVEX.Services.Core.Objects.Enums;
using DRABEVEX.Services.Services;
using RALNONIA;
using RALNONIA.Factories;
using IDGARDILOGIN;
using IDGARDLOGIN.Core;
using IDGARDLOGIN.Properties;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Resources;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;
using PT_Installer_Shared;
using System.Windows.Controls;

namespace IDGARDLOGIN
{
    /// <summary>
    /// Interaction logic for LoginPage.xaml
    /// </summary>
    public partial class LoginPage : Window
    {
        #region private properties
        
        /// <summary>
        /// Window_Loaded replaces this directly created service with the factory instance, so
        /// handlers that run before the window loads use this one.
        /// </summary>
        private ILoginService loginservice = new LoginService();
        /// <summary>
        /// Looks up localized messages by key for ReportError and the offline login error text.
        /// </summary>
        private readonly ResourceManager _resourceManager = new ResourceManager("IDGARDLOGIN.Properties.Resources", System.Reflection.Assembly.GetExecutingAssembly());
        /// <summary>
        /// Holds the result of the most recent Login call. ProcessLoginThread resets it to null
        /// before each attempt, and LoginSuccessfullyOperation reads it, so it must run after the
        /// worker thread has finished.
        /// </summary>
        private LoginResult _loginresult;
        /// <summary>
        /// Copied from the text boxes only after validation passes, because the worker thread in
        /// ProcessLoginThread may not read WPF controls; a two-factor retry reuses these values
        /// from the earlier click.
        /// </summary>
        private string _username = string.Empty;
        private string _password = string.Empty;
        /// <summary>
        /// Set by LoginSuccessfullyOperation or by the offline login, and passed to Logout when a
        /// guest is turned away.
        /// </summary>
        private UserSession Usersession { get; set; }

        /// <summary>
        /// Reset on every Login button click and set when the server asks for a second factor. A
        /// code submitted later does not reset it, so a login completed through two-factor never
        /// reaches RememberMe.WritePassword.
        /// </summary>
        private bool IsTwoWayAunthentication = false;
        /// <summary>
        /// Filled from the registry by VisibleUiAsPerMode; it stays empty when the registry key is
        /// absent.
        /// </summary>
        private string _appMode = string.Empty;
        /// <summary>
        /// Read for MultiUserMode when the user signs in as someone else.
        /// </summary>
        private readonly UI_SettingsService _settingsService;

        #endregion
        /// <summary>
        /// Returns whether Windows reports an internet connection; btnLogin_Click discards the
        /// flags output and passes 0 as the reserved argument.
        /// </summary>
        [DllImport("wininet.dll")]
        private static extern bool InternetGetConnectedState(out int conn, int val);

        /// <summary>
        /// isFromSignOut suppresses the splash screen. The window starts without a border and
        /// Window_Loaded later switches it to SingleBorderWindow.
        /// </summary>
        public LoginPage(bool isFromSignOut = false)
        {
            _settingsService = new UI_SettingsService(new SettingsPersistenceServiceFactory());
            WindowStyle = WindowStyle.None;
            InitializeComponent();
            txtUsername.Focus();


            // Must run after InitializeComponent, because the hyperlink controls it sets are
            // created there.
            SetClientURL();
            // The splash is shown modally, so construction blocks until it closes; this happens
            // only for a special user with no session who is not coming from a sign-out.
            if (App.isSpecialUser && DrabevexService.userSession == null && !isFromSignOut)
            {
                SplashScreen splash = new SplashScreen();
                splash.ShowDialog();
            }
            txtVersion.ToolTip = PT_Installer_Helper.GetAssemblyInformationalVersion(typeof(LoginPage).Assembly);
        }
        /// <summary>
        /// Setting URl is configure into xml file
        /// </summary>
        private void SetClientURL()
        {
            // Each resource key must hold an absolute URI. For a missing key Convert.ToString
            // yields an empty string, the Uri constructor throws, and the exception leaves the
            // constructor.
            hpIdGardhome.NavigateUri = new Uri(Convert.ToString(Application.Current.Resources["ClientHome"]));
            hpForgotPassword.NavigateUri = new Uri(Convert.ToString(Application.Current.Resources["ForgotPassword"]));
            hpidgardprivacy.NavigateUri = new Uri(Convert.ToString(Application.Current.Resources["ClientPrivacyUrl"]));
            hpimpressum.NavigateUri = new Uri(Convert.ToString(Application.Current.Resources["Clientimpressum"]));
        }
        /// <summary>
        /// Function will be called when the password watermark gets focus
        /// </summary>
        /// <param name="sender">watermark object</param>
        /// <param name="e">route event</param>
        private void passwordWatermarked_GotFocus(object sender, RoutedEventArgs e)
        {
            // Swaps the watermark placeholder for the real password box, so the user types into
            // the PasswordBox.
            passwordWatermarked.Visibility = Visibility.Hidden;
            txtPassword.Visibility = Visibility.Visible;
            txtPassword.Focus();
        }
        /// <summary>
        /// Function will be called when focus out from password field
        /// </summary>
        /// <param name="sender">password object</param>
        /// <param name="e">route event</param>
        private void txtPassword_LostFocus(object sender, RoutedEventArgs e)
        {
            // The watermark comes back only when nothing was typed; a non-empty password keeps the
            // real box visible.
            if (string.IsNullOrEmpty(txtPassword.Password))
            {
                txtPassword.Visibility = Visibility.Hidden;
                passwordWatermarked.Visibility = Visibility.Visible;
            }
        }
        /// <summary>
        /// Invisible UI based on application mode
        /// </summary>
        private void VisibleUiAsPerMode()
        {
            try
            {
                // Any exception, including an AppMode value missing under an existing key, is
                // swallowed by the empty catch and leaves _appMode unchanged.
                RegistryKey rKey = Registry.CurrentUser;
                RegistryKey regKey = rKey.OpenSubKey("Software\\SECUREBOX");
                if (regKey != null)
                {
                    _appMode = regKey.GetValue("AppMode").ToString();
                }

                rKey.Close();
                // The comparisons ignore case and use the enum names, so a stored "appsync"
                // matches AppSync. Only App mode reaches the offline_mode read.
                if (!_appMode.Equals(AppMode.AppSync.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    if (!_appMode.Equals(AppMode.Sync.ToString(), StringComparison.OrdinalIgnoreCase))
                    {
                        if (_appMode.Equals(AppMode.App.ToString(), StringComparison.OrdinalIgnoreCase))
                        {
                            var offlineMode = SqliteConnection.AppSetting.offline_mode;
                            var mode = Convert.ToBoolean(SqliteConnection.AppSetting.offline_mode);
                        }
                    }
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Login window loaded
        /// </summary>
        /// <param name="sender">login windows object</param>
        /// <param name="e">route</param>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
               // Replaces the initially created service, so later login, logout and resend calls
               // go to the factory instance.
               loginservice = DrabevexServiceFactory.GetLoginService();
                // If a session is already set, the window hides itself and skips all field setup.
                if (DrabevexService.userSession != null)
                {
                    Hide();
                    return;
                    
                }
                // A remembered rid prefills and locks the user name, moves focus to the password
                // and offers the sign-in-as-different-user option; an empty or null rid leaves a
                // blank, editable field.
                if (SqliteConnection.AppSetting != null && (SqliteConnection.AppSetting.rid != null && SqliteConnection.AppSetting.rid != string.Empty))
                {
                    txtUsername.Visibility = Visibility.Visible;
                    txtUsername.Text =SqliteConnection.AppSetting.rid;
                    txtUsername.IsEnabled = false;
                    txtPassword.Focus();
                    tbsignasdiffuser.Visibility = Visibility.Visible;

                }
                else
                {
                    txtUsername.Focus();
                    tbsignasdiffuser.Visibility = Visibility.Hidden;
                }

                // Restores the normal border that the constructor removed.
                WindowStyle = WindowStyle.SingleBorderWindow;
                // Maps the configured domain to the domain box text. "prod", "live", the empty
                // string and any unknown value all leave the box empty.
                switch (ConfigManager.Domain)
                {
                    case "test":
                        txtDomain.Text = "my-shaun";
                        break;
                    case "qual":
                        txtDomain.Text = "my-dolly";
                        break;
                    case "bolly":
                        txtDomain.Text = "bolly";
                        break;
                    case "tolly":
                        txtDomain.Text = "tolly";
                        break;
                    case "prod":
                        txtDomain.Text = "";
                        break;
                    case "live":
                        txtDomain.Text = "";
                        break;
                    case "":
                        txtDomain.Text = "";
                        break;
                    default:
                        txtDomain.Text = "";
                        break;
                }
                
            }
            catch (Exception exp)
            {
                LoggerIdgardLogin.Log(exp.Message);
            }
        }
        /// <summary>
        /// User tries to login by using Login button
        /// </summary>
        /// <param name="sender">button object</param>
        /// <param name="e">route event</param>
        private async void btnLogin_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The controls are disabled for the whole attempt, and the finally block
                // re-enables them even after the early return below.
                grdCredential.IsEnabled = false;
                IsTwoWayAunthentication = false;
                btnLogin.IsEnabled = false;
                HpSignasdiffuser.IsEnabled = false;
                LoggerIdgardLogin.Log("Login button Clicked");

                if (lblError.Visibility == Visibility.Visible)
                {
                    lblError.Visibility = Visibility.Collapsed;
                }

                // This returns before the spinner starts, so there is no animation to stop.
                if (!InternetGetConnectedState(out _, 0))
                {
                    ReportError(LoginError.NoConnection);
                    LoggerIdgardLogin.Log("No internet connection");

                    return;
                }
               
                GIFCtrl.Visibility = Visibility.Visible;
                GIFCtrl.StartAnimate();
                // On failure ValidateUserInput has already shown its message, and only the spinner
                // is stopped.
                if (ValidateUserInput())
                {
                     LoggerIdgardLogin.Log("User input Validated");
                     _username = txtUsername.Text;
                     _password = txtPassword.Password;

                    // ProcessLoginThread catches its own exceptions, so the spinner-stop lines
                    // below run after every attempt.
                    await ProcessLoginThread();

                }
                
                GIFCtrl.StopAnimate();
                GIFCtrl.Visibility =Visibility.Collapsed;
            }
            catch (Exception exp)
            {
                 LoggerIdgardLogin.Log(exp.Message);
            }
            finally
            {

                btnLogin.IsEnabled = true;
                HpSignasdiffuser.IsEnabled = true;
                grdCredential.IsEnabled = true;

            }
        }
        /// <summary>
        /// Dispath thrad to server and analysis the login server response
        /// </summary>
        private async Task ProcessLoginThread()
        {
            try
            {
                // The ServerVersion resource is sent with the credentials as the client version.
                var version = Convert.ToString(Application.Current.Resources["ServerVersion"]);
                string verifyToken = null;
                // The verification grid is visible only after a TwoFactorAuthenticationRequired
                // response, so a first attempt always sends a null token.
                if (grdVerification.Visibility == Visibility.Visible && pbVerficationCode.Password != null)
                {
                    verifyToken = pbVerficationCode.Password;
                }
                _loginresult = null;
                // Login is a blocking call, so it runs off the UI thread to keep the window
                // responsive. The await returns to the UI thread before any controls are touched.
                await Task.Run(() =>
                {
                    try
                    {
                        // An exception here is only logged. In that case _loginresult stays null
                        // and no earlier result is acted on again.
                        _loginresult = loginservice.Login(_username, _password, Platform.WindowsDesktop, version, GenerateClientToken(), verifyToken);
                        // Runs only when Login did not throw, so ClientSecret is not updated after
                        // a failed call.
                        DrabevexService.ClientSecret = loginservice.GetUserSecret();

                    }
                    catch (Exception exp)
                    {
                        LoggerIdgardLogin.ExceptionLog(exp);
                    }
                });
                
                if (_loginresult != null)
                {
                    LoggerIdgardLogin.Log("Login result: " + _loginresult.StatusCode);
                    switch (_loginresult.StatusCode)
                    {
                        case LoginStatusCode.LoginSuccess:
                            {
                                // The user name goes into the "User" UI setting, which the offline
                                // login and the sign-as-different-user handler read. It also goes
                                // into rid, which prefills the next start; AppSetting is read,
                                // changed and assigned back as a whole.
                                SqliteConnection.Set_UI_Settings<string>("User", txtUsername.Text);
                                SqliteConnection.App_Settings appSettings = SqliteConnection.AppSetting;
                                appSettings.rid = txtUsername.Text;
                                SqliteConnection.AppSetting = appSettings;
                                LoggerIdgardLogin.Log("Login information saved to database");

                                // This must run before the checks below, because they read
                                // DrabevexService.userSession, which this method assigns for
                                // every user it lets in; a blocked guest gets none.
                                await LoginSuccessfullyOperation();
                                
                                // The conditions are evaluated in order and short-circuit. The
                                // backup prompt appears only with a session, no don't-show setting
                                // for the user, no existing local backup and ShouldBackup true,
                                // and the LocalBackup object is created only if the first three
                                // pass.
                                if (DrabevexService.userSession != null &&
                                    !StorageUtilities.GetDoNoShowSetting(DrabevexService.userSession.Username) &&
                                    !new LocalBackupConfig(DrabevexService.userSession.Username).BackupExists &&
                                    new LocalBackup(DrabevexService.boxService, new LocalBackupConfig(DrabevexService.userSession.Username)).ShouldBackup)
                                {
                                    new View.LocalBackupWindow(false).ShowDialog();
                                }
                                // A user who is neither ADMIN nor EMPLOYEE is logged out of the
                                // session made for them and the session cleared when guests are
                                // not allowed. The window then stays open instead of hiding.
                                if (UserTypeInfo.userType != "ADMIN" && UserTypeInfo.userType != "EMPLOYEE" && !App.allowGuests)
                                {
                                    loginservice.Logout(Usersession);
                                    DrabevexService.userSession = null;
                                    return;
                                }
                                else
                                {
                                    Hide();
                                }
                                
                                break;
                            }
                        // Hides the credential grid and clears the code box. The user then submits
                        // through btnVerficationOkay_Click, which reruns this method with the
                        // code.
                        case LoginStatusCode.TwoFactorAuthenticationRequired:
                            IsTwoWayAunthentication = true;
                            grdUserNamePassword.Visibility = Visibility.Hidden;
                            grdVerification.Visibility = Visibility.Visible;
                            pbVerficationCode.Password = "";
                            pbVerficationCode.Focus();

                            break;
                        // Each known failure status maps to its own message, and any other status
                        // falls to the ServerError text in the default branch.
                        case LoginStatusCode.LoginFailed:
                            ReportError(LoginError.InvalidCredential);
                            break;
                        case LoginStatusCode.UserDeactivated:
                            ReportError(LoginError.AccountDeactivated);
                            break;
                        case LoginStatusCode.UserBlocked:
                            ReportError(LoginError.AccountBlocked);
                            break;
                        default:
                            ReportError(LoginError.ServerError);
                            break;
                    }
                }
                else
                {
                    // Reached when Login threw or returned null; this is only logged, and lblError
                    // is not changed.
                    LoggerIdgardLogin.Log("Login result ERROR: NULL");
                }
            }
            catch (Exception exp)
            {
                LoggerIdgardLogin.ExceptionLog(exp);
            }
            finally
            {
                // Runs after every outcome, so the credential grid ends enabled and focus returns
                // to the password box.
                grdCredential.IsEnabled = true;
                txtPassword.Focus();
            }
        }
        /// <summary>
        /// Login Successful operatons
        /// </summary>
        private async Task LoginSuccessfullyOperation()
        {
            try
            {
                LoggerIdgardLogin.Log("Login Successful Operation");
                // Only the LoginSuccess branch calls this method, so the guard holds there;
                // without it, the session assignment at the end would publish the previous
                // Usersession.
                if (_loginresult != null && _loginresult.StatusCode == LoginStatusCode.LoginSuccess)
                {

                    // Builds the session from the server's tokens, session ID, user ID and
                    // MyIdgId, plus the validated user name and the numeric value of the
                    // WindowsDesktop platform as text.
                    Usersession = new UserSession(_loginresult.ServerToken, _loginresult.SessionID, _loginresult.ClientToken, _username, Convert.ToString((int)Platform.WindowsDesktop), _loginresult.UserID, _loginresult.MyIdgId);

                    LoggerIdgardLogin.Log("User session created");

                    // Created before the user-type check, so ProcessLoginThread's backup test can
                    // use DrabevexService.boxService.
                    DrabevexService.boxService = DrabevexServiceFactory.GetBoxService(Usersession, ConfigManager.DrabeVexDomain);
                    // The user type and maximum file size are asked of the service after Login,
                    // and both are stored on DrabevexService.
                    var userType = loginservice.GetUserType();
                    DrabevexService.userType = userType;
                    DrabevexService.MaxFileSize = loginservice.GetMaxFileSize();

                    LoggerIdgardLogin.Log($"Your booked max file size is {DrabevexService.MaxFileSize} Bytes");

                    // Returns before anything is persisted, before DrabevexService.userSession is
                    // assigned and before the window closes.
                    if (UserTypeInfo.userType != "ADMIN" && UserTypeInfo.userType != "EMPLOYEE" && !App.allowGuests)
                    {
                        MessageBox.Show(Properties.Resources.tbBlockGuest, ConfigManager.AppTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                    LoggerIdgardLogin.Log("User type requested");


                    // With store_session on, the full login info is saved; otherwise only the user
                    // type is saved. A null AppSetting takes the second branch.
                    if (SqliteConnection.AppSetting != null && Convert.ToBoolean(SqliteConnection.AppSetting.store_session))
                    {
                        DBOperations.SaveUserLoginInfoToDatabase(_username, _loginresult, userType);
                    }
                    else
                    {
                        DBOperations.SaveUserTypeInfoToDatabase(_username, userType);
                    }

                    try
                    {
                        // The encryption key is set before the local JSON writes below.
                        StorageUtilities.EncryptionKey = StorageUtilities.GenerateIK();

                        if (SqliteConnection.AppSetting != null && Convert.ToBoolean(SqliteConnection.AppSetting.store_session))
                        {
                            StorageUtilities.WriteJsonLocal<UserTypeRespJsonParam>("Usertype", userType);
                            StorageUtilities.WriteJsonLocal<UserSession>("UserSession", Usersession);
                        }

                        // The password is remembered only for a special user who did not pass
                        // through two-factor authentication in this window.
                        if (App.isSpecialUser && !IsTwoWayAunthentication)
                        {
                            RememberMe.WritePassword(_password);
                        }

                        LoggerIdgardLogin.Log("Usersession successfully stored.");

                    }
                    catch (Exception exp)
                    {
                        // Storage failures are only logged; the session is still published and the
                        // window still closes.
                        LoggerIdgardLogin.ExceptionLog(exp);
                    }

                }
                DrabevexService.userSession = Usersession;
                // After this close, ProcessLoginThread resumes with its backup prompt and guest
                // check.
                SystemCommands.CloseWindow(this);
            }
            catch (Exception exp)
            {
                LoggerIdgardLogin.ExceptionLog(exp);
            }

        }
        /// <summary>
        /// Builds a 20-character token from a 62-character alphabet. Each character comes from four
        /// random bytes read as a uint, divided by 2^32 to give a value in [0,1), then scaled and
        /// floored to an index from 0 to 61. For example, 2147483648 gives 0.5, then 31, which is
        /// 'f'; uint.MaxValue gives 61, which is '9'. A new token is made for each login attempt.
        /// </summary>
        private static string GenerateClientToken()
        {
            var result = new StringBuilder();
            const string validChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

            using (var random = new RNGCryptoServiceProvider())
            {
                var buffer = new byte[4];
                for (var i = 0; i < 20; i++)
                {
                    random.GetBytes(buffer);
                    var randValue = BitConverter.ToUInt32(buffer, 0) / (uint.MaxValue + 1.0); // number between 0 and 1

                    result.Append(validChars[Convert.ToInt32(Math.Floor(randValue * validChars.Length))]);
                }
            }

            return result.ToString();
        }
        #region Input UI validation
        /// <summary>
        /// validate user input
        /// </summary>
        /// <returns>true/false</returns>
        private bool ValidateUserInput()
        {
            // The checks run in a fixed order: both empty, user name empty, password empty, then
            // length. Only the first failing check reports.
            if (string.IsNullOrEmpty(txtUsername.Text) && string.IsNullOrEmpty(txtPassword.Password))
            {
                ReportError(LoginError.EmptyCredential);
                txtUsername.Focus();
                return false;
            }
            if (string.IsNullOrEmpty(txtUsername.Text))
            {
                ReportError(LoginError.NoUserName);
                txtUsername.Focus();
                return false;
            }
            if (string.IsNullOrEmpty(txtPassword.Password))
            {
                ReportError(LoginError.NoPassword);
                txtPassword.Focus();
                return false;
            }

            // Both values need at least six characters. A user name "alice1" with the password
            // "12345" fails here with the short-input message, and focus stays where it was.
            if (txtUsername.Text.Length >= 6 && txtPassword.Password.Length >= 6)
            {
                return true;
            }

            ReportError(LoginError.UserNamePasswordLessThan6Chars);
            return false;
        }

        /// <summary>
        /// Report error to the UI
        /// </summary>
        /// <param name="error">enum of errors</param>
        private void ReportError(LoginError error)
        {
            try
            {
                // The error label is made visible first, so every case below shows its text.
                if (lblError.Visibility == Visibility.Collapsed)
                {
                    lblError.Visibility = Visibility.Visible;
                }
                switch (error)
                {
                    case LoginError.EmptyCredential:
                        lblError.Text = _resourceManager.GetString("LoginError_NoPWNoUname");
                        break;
                    case LoginError.NoUserName:
                        lblError.Text = _resourceManager.GetString("LoginError_NoUname");
                        break;
                    case LoginError.NoPassword:
                        lblError.Text = _resourceManager.GetString("LoginError_NoPW");
                        break;
                    case LoginError.UserNamePasswordLessThan6Chars:
                        lblError.Text = _resourceManager.GetString("LoginError_LessThan6Chars");
                        break;
                    case LoginError.InvalidCredential:
                        lblError.Text = _resourceManager.GetString("LoginError_InvalidCredential");
                        // A rejected login selects the user name for retyping and clears the
                        // password.
                        if (!string.IsNullOrEmpty(txtUsername.Text))
                        {
                            txtUsername.SelectAll();
                        }
                        txtPassword.Password = string.Empty;
                        break;
                    case LoginError.ServerError:
                        // The server and connection errors are formatted with the application
                        // title from Properties.Resources instead of a key lookup.
                        lblError.Text = string.Format(Properties.Resources.LoginError_ServerError, ConfigManager.AppTitle);
                        break;
                    case LoginError.ConnectFailure:
                        lblError.Text = string.Format(Properties.Resources.LoginError_ConnectFailure, ConfigManager.AppTitle);
                        break;
                    case LoginError.LoginCanceled:
                        lblError.Text = _resourceManager.GetString("LoginError_LoginCanceled");
                        break;
                    case LoginError.AccountDeactivated:
                        lblError.Text = _resourceManager.GetString("LoginError_AccountDeactivated");
                        break;
                    case LoginError.AccountBlocked:
                        lblError.Text = _resourceManager.GetString("LoginError_AccountBlocked");
                        break;
                    case LoginError.NoConnection:
                        lblError.Text = _resourceManager.GetString("LoginError_NoConnection");
                        break;
                    case LoginError.CertificateFailure:
                        lblError.Text = _resourceManager.GetString("LoginError_CertificateFailed");
                        break;
                    default:
                        // Any LoginError without its own case shows the generic unknown-error
                        // text.
                        lblError.Text = _resourceManager.GetString("LoginError_UnknowError");
                        break;
                }
            }
            catch (Exception exp)
            {
                // A failure here is only logged, so reporting an error never throws to the caller.
                LoggerIdgardLogin.Log(exp.Message);
            }
        }

        #endregion
        /// <summary>
        /// Minimize the window
        /// </summary>
        /// <param name="sender">window</param>
        /// <param name="e">event</param>
        private void btnMinimize_Click(object sender, RoutedEventArgs e)
        {
            SystemCommands.MinimizeWindow(this);
        }
        /// <summary>
        /// Maximize the window
        /// </summary>
        /// <param name="sender">window</param>
        /// <param name="e">event</param>
        private void btnMaximize_Click(object sender, RoutedEventArgs e)
        {
            SystemCommands.MaximizeWindow(this);
        }
        /// <summary>
        /// close the window
        /// </summary>
        /// <param name="sender">window</param>
        /// <param name="e">event</param>
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            SystemCommands.CloseWindow(this);
        }
        /// <summary>
        /// mouse event for dragging the window
        /// </summary>
        /// <param name="sender">window</param>
        /// <param name="e">event</param>
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove is called only for the left button. It throws InvalidOperationException
                // when the button is not pressed, which the catch logs.
                if (e.ChangedButton == MouseButton.Left)
                {
                    DragMove();
                }
            }
            catch (Exception exp)
            {
                LoggerIdgardLogin.Log(exp.Message);
            }
        }
        /// <summary>
        /// MyIdGard website
        /// </summary>
        /// <param name="sender">http lynk</param>
        /// <param name="e">eventrouter</param>
        private void hpIdGardhome_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Opens the link's target URI through Process.Start; the navigation event itself is
            // not marked handled.
            Process.Start(e.Uri.ToString());
        }
        /// <summary>
        /// forget password website
        /// </summary>
        /// <param name="sender">http lynk</param>
        /// <param name="e">eventrouter</param>
        private void hpForgotPassword_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {

            Process.Start(e.Uri.ToString());
        }
        /// <summary>
        /// Verification close button clicked
        /// </summary>
        /// <param name="sender">button</param>
        /// <param name="e">eventrouter</param>
        private void btnVerficationClose_Click(object sender, RoutedEventArgs e)
        {
            try
            {

                // Returns to the credential grid. IsTwoWayAunthentication stays set until the next
                // Login button click.
                grdUserNamePassword.Visibility = Visibility.Visible;
                grdVerification.Visibility = Visibility.Hidden;

            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Process the Two way authentication
        /// </summary>
        private async Task ProcessTwoWayAuthentication()
        {

            // The verification spinner runs during the retry. ProcessLoginThread picks up the code
            // because the verification grid is still visible, and it reuses the user name and
            // password from the earlier click.
            GIFCtrl_Verification.Visibility = Visibility.Visible;
            GIFCtrl_Verification.StartAnimate();


            await ProcessLoginThread();

            GIFCtrl_Verification.StopAnimate();
            GIFCtrl_Verification.Visibility = Visibility.Hidden;
        }

        private void btnResend_Click(object sender, RoutedEventArgs e)
        {
            // Asks the login service to send a new verification code, without changing anything in
            // the window.
            loginservice.ResendOTP();
        }

        private async void pbVerficationCode_KeyUp(object sender, KeyEventArgs e)
        {
        }

        private async void btnVerficationOkay_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                lblVerificationError.Visibility = Visibility.Hidden;

                // The verification controls are disabled during the attempt. The finally block
                // re-enables them and clears the code, including after the empty-code return.
                pbVerficationCode.IsEnabled = false;
                btnVerficationOkay.IsEnabled = false;
                btnVerficationClose.IsEnabled = false;

                if (string.IsNullOrEmpty(pbVerficationCode.Password))
                {
                    lblVerificationError.Visibility = Visibility.Visible;
                    return;
                }


                await ProcessTwoWayAuthentication();

            }
            catch (Exception exp)
            {
                // Any exception from the attempt is dropped; the finally block still restores the
                // controls.
                return;
            }
            finally
            {
                btnVerficationClose.IsEnabled = true;
                btnVerficationOkay.IsEnabled = true;
                pbVerficationCode.IsEnabled = true;
                pbVerficationCode.Password = "";
                pbVerficationCode.Focus();
            }
        }

        private async void HpSignasdiffuser_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Each cleanup step has its own try block, so a failure in one does not skip the
                // others.
                PasswordCredentails.RemoveCredentials(SqliteConnection.Get_UI_Settings<string>("User"));
            }
            catch (Exception)
            {

            }
            try
            {

                // Removes the user rows for the name currently shown in the user name box.
                SqliteConnection.Delete_Users_ByName(txtUsername.Text);
                LoggerIdgardLogin.Log("User deleted from database");
            }
            catch (Exception exp)
            {
                LoggerIdgardLogin.ExceptionLog(exp);
            }
            try
            {
                // The box tables are cleared by the current rid, so this must run before
                // InitializeProperties blanks rid below.
                if (_settingsService.MultiUserMode)
                {
                    SqliteConnection.DeleteTableContent_BoxMappings();
                    SqliteConnection.Delete_BoxInfoByRID(SqliteConnection.AppSetting.rid);
                }
            }
            catch (Exception exp)
            {
                LoggerIdgardLogin.Log(exp.Message);
            }

            SqliteConnection.Set_UI_Settings<string>("User", string.Empty);


            // InitializeProperties completes synchronously; awaiting it only keeps the defaults in
            // place before the fields are reset.
            await InitializeProperties();

            // Unlocks and clears the user name field that Window_Loaded locked for the remembered
            // user.
            txtUsername.IsEnabled = true;
            txtUsername.Text = string.Empty;
            txtUsername.Focus();
            txtPassword.Password = string.Empty;
            passwordWatermarked.Visibility = Visibility.Visible;
            tbsignasdiffuser.Visibility = Visibility.Hidden;

            // These steps are outside any try block, so an exception in them leaves this async
            // void handler unhandled.
            StorageUtilities.ClearUserSession();
            LoggerIdgardLogin.Log("Clear user session from local");
            StorageUtilities.ClearOfflinePasswordFromDB();
            SqliteConnection.DeleteTableContent_SyncingList();
            SqliteConnection.DeleteTableContent_UnSyncedList();
        }
        /// <summary>
        /// Writes the default settings and blanks rid, then returns an already completed task. A
        /// failure is logged, and the settings keep their earlier values.
        /// </summary>
        public Task InitializeProperties()
        {


            try
            {
                SqliteConnection.App_Settings appSettings = SqliteConnection.AppSetting;
                appSettings.rid = string.Empty;
                appSettings.default_view = "Items";
                appSettings.show_owner = true;
                appSettings.caching = true;
                appSettings.delete_data = false;
                appSettings.offline_mode = false;
                appSettings.wifi_sync = true;
                appSettings.background_sync = true;
                appSettings.user_mode = 2;
                SqliteConnection.AppSetting = appSettings;
                LoggerIdgardLogin.Log("Save default properties to database");

            }
            catch (Exception exp)
            {
                LoggerIdgardLogin.Log(exp.Message);
            }
            return Task.CompletedTask;
        }

        private void txtPassword_KeyDown(object sender, KeyEventArgs e)
        {

            // Checked on every key down, so the caps-lock hint follows the current toggle state.
            if (Keyboard.IsKeyToggled(Key.CapsLock))
            {
                PopupTextBlock.Text = "Caps Lock is On.";
                txtPasswordPopup.Visibility = Visibility.Visible;
            }
            else
            {
                txtPasswordPopup.Visibility = Visibility.Hidden;
            }
        }

        private void txtPassword_KeyUp(object sender, KeyEventArgs e)
        {
        }

        private void btnOfflineLogin_Click(object sender, RoutedEventArgs e)
        {
            ProcessOfflineLogin();
        }

        private void btnOfflineClose_Click(object sender, RoutedEventArgs e)
        {
            grdUserNamePassword.Visibility = Visibility.Visible;
            grdOfflineMode.Visibility = Visibility.Hidden;
        }

        public void ProcessOfflineLogin()
        {
            try
            {
                // The stored credentials are looked up for the "User" setting before the
                // empty-field check. Any exception, such as when no credentials are stored, is
                // swallowed and no message is shown.
                var credentials = PasswordCredentails.GetCredentials(SqliteConnection.Get_UI_Settings<string>("User"));

                if (string.IsNullOrEmpty(pbOfflinePassword.Password))
                {
                    lblOfflineError.Visibility = Visibility.Visible;
                    lblOfflineError.Text = _resourceManager.GetString("FieldEmptyValidation");
                }
                else if (credentials.Password.Equals(pbOfflinePassword.Password))
                {
                    // An offline session carries only the user name, and LoginProcess.isOffline
                    // records that no server login took place.
                    Usersession = new UserSession { Username = credentials.Username };
                    DrabevexService.userSession = Usersession;
                    LoginProcess.isOffline = true;
                    Hide();
                }
                else
                {
                    lblOfflineError.Visibility = Visibility.Visible;
                    lblOfflineError.Text = "Invalid password";
                }
            }
            catch (Exception exp)
            {

            }
        }

        private void hpidgardprivacy_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // Any failure from Process.Start is swallowed.
                Process.Start(e.Uri.ToString());
            }
            catch
            {

            }
        }

        private void txtPassword_GotFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                // Selects the existing password on focus, so typing replaces it instead of
                // appending.
                txtPassword.SelectAll();
            }
            catch
            {
            }
        }

        private void hpimpressum_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                Process.Start(e.Uri.ToString());
            }
            catch
            {

            }
        }
    }
}
