namespace IDGARDLOGIN.Core
{
    public static class LoginProcess
    {
        /// <summary>True once the user signed in offline, with the remembered password.</summary>
        public static bool isOffline;
    }
}
