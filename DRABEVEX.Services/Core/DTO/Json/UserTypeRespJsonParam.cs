namespace DRABEVEX.Services.Core.DTO.Json
{
    /// <summary>
    /// The user's account type, as the service answers it ("ADMIN", "EMPLOYEE", "GUEST").
    /// </summary>
    public class UserTypeRespJsonParam
    {
        public string UserType { get; set; }
    }
}
