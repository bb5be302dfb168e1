using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Platform.ApplicationServices
{
    /// <summary>
    /// Execution service.
    /// </summary>
    public interface IExecutionService : IApplicationService
    {
    }
}
