/*
 * The values a login returns; DBOperations stores UserID, SessionID and ClientToken of the
 * signed-in user in the user row.
 */
using DRABEVEX.Services.Core.Objects.Enums;

namespace DRABEVEX.Services.Core.Objects
{
    /// <summary>
    /// The sign-in service's answer to a login.
    /// </summary>
    public class LoginResult
    {
        public LoginStatusCode StatusCode { get; set; }
        public string ServerToken { get; set; }
        public string SessionID { get; set; }
        public string ClientToken { get; set; }
        public string UserID { get; set; }
        public string MyIdgId { get; set; }
    }
}
