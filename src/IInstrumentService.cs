using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Platform.ApplicationServices
{
    /// <summary>
    /// Instrument service.
    /// </summary>
    public interface IInstrumentService : IApplicationService
    {
    }
}
