namespace DRABEVEX.Services.Core.Objects
{
    /// <summary>
    /// The signed-in user's session with the service.
    /// </summary>
    public class UserSession
    {
        public UserSession()
        {
        }

        public UserSession(string serverToken, string sessionId, string clientToken, string username, string platform, string userId, string myIdgId)
        {
            ServerToken = serverToken;
            JSessionID = sessionId;
            ClientToken = clientToken;
            Username = username;
            Platform = platform;
            DrabeVexID = userId;
            MyIdgId = myIdgId;
        }

        public string Username { get; set; }
        public string ServerToken { get; set; }
        public string ClientToken { get; set; }

        /// <summary>The platform's number (see Enums.Platform) as text.</summary>
        public string Platform { get; set; }

        public string MyIdgId { get; set; }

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
