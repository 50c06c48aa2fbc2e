/*
 * Each call builds a new service object and nothing is cached, so a caller that needs one shared
 * instance must keep it, for example in DrabevexService.boxService.
 */
using DRABEVEX.Services.Contracts;
using DRABEVEX.Services.Core.Interfaces;
using DRABEVEX.Services.Core.Objects;

namespace DRABEVEX.Services.Services
{
    /// <summary>
    /// Hands out the services of the program.
    /// </summary>
    public static class DrabevexServiceFactory
    {
        public static ILoginService GetLoginService()
        {
            return new LoginService();
        }

        public static IBoxService GetBoxService(UserSession userSession, string domain)
        {
            return new BoxService(userSession, domain);
        }
    }
}
