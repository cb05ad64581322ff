using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Selvano.WebServices
{
    /// <summary>
    /// Client Service for the actual LIVE service. This service is usually created per session from the MainServiceFactory.
    /// </summary>
    [ServiceBehavior(Name = "SelvanoWebServices", Namespace = "http://www.vendor.example/ns/", IncludeExceptionDetailInFaults = true, InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Reentrant)]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
    public sealed class MainService : CoreService
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public MainService()
        {
        }
    }
}
