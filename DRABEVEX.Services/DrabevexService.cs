using DRABEVEX.Services.Core.DTO.Json;
using DRABEVEX.Services.Core.Interfaces;
using DRABEVEX.Services.Core.Objects;

namespace DRABEVEX.Services
{
    /// <summary>
    /// What the program holds of the signed-in user's service session.
    /// </summary>
    public static class DrabevexService
    {
        /// <summary>
        /// The UI setting under which a stored session keeps the client secret, for the
        /// program's other processes (the viewer).
        /// </summary>
        public const string ClientSecretSetting = "UI_Settings_ClientSecret";

        /// <summary>
        /// The user's secret from the sign-in service, mixed into the key of secure-box files.
        /// </summary>
        public static byte[] ClientSecret { get; set; }

        /// <summary>The signed-in user's session; null while no one is signed in.</summary>
        public static UserSession userSession { get; set; }

        public static IBoxService boxService { get; set; }

        public static UserTypeRespJsonParam userType { get; set; }

        /// <summary>The largest file, in bytes, that the user's booking allows.</summary>
        public static long MaxFileSize { get; set; }
    }
}
