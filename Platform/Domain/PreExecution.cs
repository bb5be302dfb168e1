using System.Collections.Generic;
using System.Linq;

namespace Brimerel.MIP.Platform.Domain
{
    /// <summary>
    /// A reason why a session cannot be executed.
    /// </summary>
    public class PreExecutionInformation
    {
        public string Message { get; set; }
    }

    /// <summary>
    /// Checks a session before it is executed on an engine.
    /// </summary>
    public interface IPreExecutionChecker
    {
        bool PreCheck(IExecutionEngine engine, Session session, IProtocolRules rules, bool checkPlate, out IList<PreExecutionInformation> information);

        bool Fetch(IExecutionEngine engine, Session session, IProtocolRules rules, bool checkPlate, ref IList<PreExecutionInformation> information);

        void Check(IExecutionEngine engine, Session session, IProtocolRules rules, bool checkPlate, ref IList<PreExecutionInformation> information);

        void RestoreAfterFailedCheck(IExecutionEngine engine, Session session, IProtocolRules rules, bool checkPlate);
    }

    /// <summary>
    /// The platform's checks; plug-ins derive from it for their own rules.
    /// </summary>
    public class PreExecutionChecker<T> : IPreExecutionChecker where T : IProtocolRules
    {
        /// <summary>
        /// The engine must be connected, and the session's instrument must be the engine's.
        /// </summary>
        public bool PreCheck(IExecutionEngine engine, Session session, IProtocolRules rules, bool checkPlate, out IList<PreExecutionInformation> information)
        {
            information = new List<PreExecutionInformation>();
            if (!engine.IsConnected())
            {
                information.Add(new PreExecutionInformation { Message = "The instrument is not connected." });
            }

            if (session.Instrument == null)
            {
                information.Add(new PreExecutionInformation { Message = "The session has no instrument." });
            }
            else if (session.Instrument.SerialNumber != engine.GetInstrument().SerialNumber)
            {
                information.Add(new PreExecutionInformation { Message = string.Format("The session's instrument {0} is not the connected instrument.", session.Instrument.SerialNumber) });
            }

            return information.Count == 0;
        }

        public virtual bool Fetch(IExecutionEngine engine, Session session, IProtocolRules rules, bool checkPlate, ref IList<PreExecutionInformation> information)
        {
            return true;
        }

        /// <summary>
        /// The protocol must have a step.
        /// </summary>
        public void Check(IExecutionEngine engine, Session session, IProtocolRules rules, bool checkPlate, ref IList<PreExecutionInformation> information)
        {
            if (session.Protocol == null || !session.Protocol.ProtocolSteps.Any())
            {
                information.Add(new PreExecutionInformation { Message = "The protocol has no step." });
            }
        }

        public virtual void RestoreAfterFailedCheck(IExecutionEngine engine, Session session, IProtocolRules rules, bool checkPlate)
        {
        }
    }
}
