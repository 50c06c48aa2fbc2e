// Stand-in for the service's sign-in, which is not rebuilt here; compiled into the services
// library (DRABEVEX.Services.Services.LoginService). It answers success for the one account named
// in the program's settings (appSettings SignInUser, SignInPassword) and failure for any other,
// with that account's user secret, type and file size (SignInUserSecret, SignInUserType,
// SignInMaxFileSize). There is no two-factor step and no server.
using System;
using System.Configuration;
using System.Text;
using DRABEVEX.Services.Contracts;
using DRABEVEX.Services.Core.DTO.Json;
using DRABEVEX.Services.Core.Objects;
using DRABEVEX.Services.Core.Objects.Enums;

namespace DRABEVEX.Services.Services
{
    public class LoginService : ILoginService
    {
        private bool signedIn;

        public LoginResult Login(string username, string password, Platform platform, string version, string clientToken, string verifyToken)
        {
            signedIn = string.Equals(username, ConfigurationManager.AppSettings["SignInUser"], StringComparison.OrdinalIgnoreCase)
                && password == ConfigurationManager.AppSettings["SignInPassword"];
            if (!signedIn)
                return new LoginResult { StatusCode = LoginStatusCode.LoginFailed };

            return new LoginResult
            {
                StatusCode = LoginStatusCode.LoginSuccess,
                ServerToken = Guid.NewGuid().ToString("N"),
                SessionID = Guid.NewGuid().ToString("N"),
                ClientToken = clientToken,
                UserID = username,
                MyIdgId = username
            };
        }

        public byte[] GetUserSecret() => signedIn ? Encoding.UTF8.GetBytes(ConfigurationManager.AppSettings["SignInUserSecret"]) : null;

        public UserTypeRespJsonParam GetUserType() => signedIn ? new UserTypeRespJsonParam { UserType = ConfigurationManager.AppSettings["SignInUserType"] } : null;

        public long GetMaxFileSize() => signedIn ? long.Parse(ConfigurationManager.AppSettings["SignInMaxFileSize"]) : 0;

        public void ResendOTP()
        {
        }

        public void Logout(UserSession userSession)
        {
            signedIn = false;
        }
    }
}
