namespace IDGARDLOGIN.Core
{
    /// <summary>
    /// What went wrong with a sign-in, each shown with its own message.
    /// </summary>
    public enum LoginError
    {
        EmptyCredential,
        NoUserName,
        NoPassword,
        UserNamePasswordLessThan6Chars,
        InvalidCredential,
        ServerError,
        ConnectFailure,
        LoginCanceled,
        AccountDeactivated,
        AccountBlocked,
        NoConnection,
        CertificateFailure
    }
}
