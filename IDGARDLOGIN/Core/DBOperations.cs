using DRABEVEX.Services;
using DRABEVEX.Services.Core.DTO.Json;
using DRABEVEX.Services.Core.Objects;
using RALNONIA;

namespace IDGARDLOGIN.Core
{
    public static class DBOperations
    {
        /// <summary>
        /// Stores the signed-in user's login (user row and the client secret that the program's
        /// other processes read).
        /// </summary>
        public static void SaveUserLoginInfoToDatabase(string username, LoginResult loginResult, UserTypeRespJsonParam userType)
        {
            SqliteConnection.Insert_UserInfo(username, username, loginResult.UserID, loginResult.SessionID, loginResult.ClientToken,
                ((int)DRABEVEX.Services.Core.Objects.Enums.Platform.WindowsDesktop).ToString(), userType?.UserType);
            SqliteConnection.Set_UI_Settings(DrabevexService.ClientSecretSetting, DrabevexService.ClientSecret);
        }

        /// <summary>Stores only the user and its account type.</summary>
        public static void SaveUserTypeInfoToDatabase(string username, UserTypeRespJsonParam userType)
        {
            SqliteConnection.Insert_UserInfo(username, username, userType?.UserType);
        }
    }
}
