using DRABEVEX.Services.Core.Interfaces;
using DRABEVEX.Services.Core.Objects;

namespace DRABEVEX.Services.Services
{
    /// <summary>
    /// The boxes of one user session at one service domain.
    /// </summary>
    public class BoxService : IBoxService
    {
        public BoxService(UserSession userSession, string domain)
        {
            UserSession = userSession;
            Domain = domain;
        }

        public UserSession UserSession { get; }
        public string Domain { get; }
    }
}
