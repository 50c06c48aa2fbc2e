namespace DRABEVEX.Services
{
    /// <summary>
    /// What the program holds of the signed-in user's service session.
    /// </summary>
    public static class DrabevexService
    {
        /// <summary>
        /// The user's secret from the sign-in service, mixed into the key of secure-box files.
        /// </summary>
        public static byte[] ClientSecret { get; set; }
    }
}
