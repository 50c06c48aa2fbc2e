using DRABEVEX.Services.Core.DTO.Json;
using DRABEVEX.Services.Core.Objects;
using DRABEVEX.Services.Core.Objects.Enums;

namespace DRABEVEX.Services.Contracts
{
    /// <summary>
    /// Sign-in at the service; the calls after Login are about the user signed in last.
    /// </summary>
    public interface ILoginService
    {
        LoginResult Login(string username, string password, Platform platform, string version, string clientToken, string verifyToken);

        byte[] GetUserSecret();

        UserTypeRespJsonParam GetUserType();

        long GetMaxFileSize();

        void ResendOTP();

        void Logout(UserSession userSession);
    }
}
