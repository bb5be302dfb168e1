// Stand-in for the instrument plug-in's execution service: it fills what the platform's execution
// service leaves to plug-ins for the simulated instrument.
using Brimerel.MIP.Platform.ApplicationServices;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Stubs
{
    /// <summary>
    /// The execution service of the simulated instrument.
    /// </summary>
    public class SimulatedExecutionService : ExecutionService
    {
        public SimulatedExecutionService(IExecutionEngine engine, ILog log, IEventPublisher eventPublisher, IAuthorization authorization, ApplicationInformation appInfo)
            : base(engine, log, eventPublisher, authorization, appInfo)
        {
        }

        /// <summary>
        /// The simulated instrument's run log has no view data beyond the entry itself.
        /// </summary>
        protected override void FillViewData(ExecutionLog log, Session session)
        {
        }
    }
}
