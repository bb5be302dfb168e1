using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Platform.ApplicationServices
{
    /// <summary>
    /// Audit trail service.
    /// </summary>
    public interface IAuditTrailService : IApplicationService
    {
    }
}
