namespace DRABEVEX.Services.Core.Objects.Enums
{
    /// <summary>
    /// The client platform a session is opened from; sent as its number.
    /// </summary>
    public enum Platform
    {
        WindowsDesktop = 1
    }
}
