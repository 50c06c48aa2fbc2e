namespace DRABEVEX.Services.Core.Objects
{
    /// <summary>
    /// The signed-in user's session with the service.
    /// </summary>
    public class UserSession
    {
        /// <summary>The user's id at the service, as the notification stream names it.</summary>
        public string DrabeVexID { get; set; }

        /// <summary>The session id the service hands out at login.</summary>
        public string JSessionID { get; set; }

        /// <summary>
        /// The session cookie sent with each request ("JSESSIONID=..."), or empty without a session.
        /// </summary>
        public override string ToString()
        {
            return string.IsNullOrEmpty(JSessionID) ? string.Empty : "JSESSIONID=" + JSessionID;
        }
    }
}
