namespace DRABEVEX.Services.Core.Interfaces
{
    /// <summary>
    /// The boxes of the signed-in user at the service.
    /// </summary>
    public interface IBoxService
    {
    }
}
