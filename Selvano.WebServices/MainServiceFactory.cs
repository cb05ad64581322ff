namespace Selvano.WebServices
{
    /// <summary>
    /// Factory to create Main Service classes.
    /// </summary>
    public sealed class MainServiceFactory : ServiceFactory<MainService>
    {
    }
}
