using RALNONIA;

namespace IDGARDLOGIN.Core
{
    public static class RememberMe
    {
        /// <summary>
        /// Remembers the password of the signed-in user (the "User" UI setting), for the offline
        /// sign-in.
        /// </summary>
        public static void WritePassword(string password)
        {
            PasswordCredentails.SaveCredentials(SqliteConnection.Get_UI_Settings<string>("User"), password);
        }
    }
}
