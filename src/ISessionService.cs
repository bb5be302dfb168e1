using System;
using System.Collections.Generic;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Platform.ApplicationServices
{
    /// <summary>
    /// Creates sessions and keeps their locks.
    /// </summary>
    public interface ISessionService : IApplicationService
    {
        /// <summary>
        /// A temporary session was updated by another service.
        /// </summary>
        event EventHandler<Session> TemporarySessionUpdated;

        /// <summary>
        /// A session was updated for good by another service.
        /// </summary>
        event EventHandler<Session> SessionUpdated;

        /// <summary>
        /// Reads a whole session from its file.
        /// </summary>
        Session GetFullSessionData(string path, bool includeResults = false, bool includeRunLog = false, bool includeAuditTrails = false, bool includeSignatures = false);

        /// <summary>
        /// Paths of the sessions recovered after an interruption.
        /// </summary>
        IEnumerable<string> RecoverInterruptedSessions();

        /// <summary>
        /// A new temporary session of the current user, for the product when one is given.
        /// </summary>
        Session CreateNewSession(string product = "");

        /// <summary>
        /// Fills a new plate layout from the template.
        /// </summary>
        void AddDefaultsToPlateLayout(PlateLayout plateLayout, PlateTemplate template);

        /// <summary>
        /// Saves the session in the path.
        /// </summary>
        RetValSessionBoolString SessionSaveAs(Session session, string message, string path);

        /// <summary>
        /// Saves the session as a new one in the path.
        /// </summary>
        RetValSessionBoolString SessionSaveAsNew(Session session, string message, string path);

        /// <summary>
        /// A copy of the session with new ids.
        /// </summary>
        Session CloneWithNewGuids(Session session);

        /// <summary>
        /// Locks the session file; false when it is locked already.
        /// </summary>
        bool TryLockSession(string path, string userSid);

        /// <summary>
        /// Releases the session file; false when it was not locked.
        /// </summary>
        bool TryReleaseSession(string path);

        /// <summary>
        /// The plug-in's manager of plate layouts.
        /// </summary>
        ILayoutManager GetLayoutManager();

        /// <summary>
        /// The plug-in's rules for the steps of the session.
        /// </summary>
        IProtocolRules GetProtocolRules(Session session);

        /// <summary>
        /// The plug-in's manager of the protocol's steps under the rules.
        /// </summary>
        IStepManager GetProtocolManager(Protocol protocol, IProtocolRules rules);

        /// <summary>
        /// The plug-in's rules for the results of the session.
        /// </summary>
        IResultRules GetResultRules(Session session);

        /// <summary>
        /// The plug-in's manager of the protocol's results under the rules.
        /// </summary>
        IResultManager GetResultManager(Protocol protocol, IResultRules rules);

        /// <summary>
        /// Restores the references between the parts of the session.
        /// </summary>
        void FixReferences(Session session);

        /// <summary>
        /// Disables or enables the session's results of the ids.
        /// </summary>
        bool SetResultDisable(Session session, List<Guid> resultId, bool disabled);
    }
}
