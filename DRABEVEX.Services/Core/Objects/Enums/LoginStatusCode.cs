/*
 * The outcomes a login reports, carried in LoginResult.StatusCode.
 */
namespace DRABEVEX.Services.Core.Objects.Enums
{
    public enum LoginStatusCode
    {
        LoginSuccess,
        TwoFactorAuthenticationRequired,
        LoginFailed,
        UserDeactivated,
        UserBlocked,
        ServerError
    }
}
