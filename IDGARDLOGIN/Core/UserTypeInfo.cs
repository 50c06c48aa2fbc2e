using DRABEVEX.Services;

namespace IDGARDLOGIN.Core
{
    public static class UserTypeInfo
    {
        /// <summary>The signed-in user's account type ("ADMIN", "EMPLOYEE", ...), as the service answered it.</summary>
        public static string userType => DrabevexService.userType?.UserType;
    }
}
