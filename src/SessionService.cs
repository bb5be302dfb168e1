using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;

using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.Domain.Resources;
using Brimerel.MIP.Platform.FileStorage;

namespace Brimerel.MIP.Platform.ApplicationServices
{
    public partial class SessionService : BaseService, ISessionService
    {
        /// <summary>
        /// Constructor. Initialized ApplicationServices etc.
        /// </summary>
        /// <param name="log">Required by IApplicationService</param>
        /// <param name="eventPublisher">Required by IApplicationService</param>
        /// <param name="authorization">Required by IApplicationService</param>
        public SessionService(ILog log, IEventPublisher eventPublisher, IAuthorization authorization)
            : base(log, eventPublisher, authorization)
        {
            SetEvents();
        }

        /// <inheritdoc />
        public event EventHandler<Session> TemporarySessionUpdated;

        /// <inheritdoc />
        public event EventHandler<Session> SessionUpdated;

        /// <inheritdoc cref="ISessionService.GetFullSessionData" />
        public virtual Session GetFullSessionData(string path, bool includeResults = false, bool includeRunLog = false, bool includeAuditTrails = false, bool includeSignatures = false)
        {
            throw new NotImplementedException("Not implemented in base class");
        }

        /// <inheritdoc />
        public virtual IEnumerable<string> RecoverInterruptedSessions()
        {
            throw new NotImplementedException("Not implemented in base class");
        }

        /// <inheritdoc />
        public Session CreateNewSession(string product = "")
        {
            // Checks rights before anything is created, so a failed check leaves no partly built
            // session.
            RightsAll(Activity.CreateSession);

            var session = new Session
            {
                Id = Guid.NewGuid(),
                State = SessionState.Temporary
            };

            session.Protocol = new Protocol { Id = Guid.NewGuid() };


            var currentUser = Authorization.GetCurrentUser();

            // A product id of 0 means no known product (as with the default empty string); the
            // session then gets no instrument and no plate layout.
            if (InstrumentIdentification.GetProductId(product) != 0)
            {
                InstrumentType instrumentType = null;
                var instrument = Repository.Instance.GetUserDefaultInstrument(currentUser.Sid);

                // The user's default instrument is used only when it matches the requested
                // product's type; otherwise the family default is loaded.
                if (instrument == null || !InstrumentIdentification.IsSameInstrumentType(instrument.InstrumentType, product))
                {
                    instrument = Repository.Instance.GetDefaultInstrumentOfFamily(product, true);
                }

                // Instrument may still be null here if the repository found no family default; the
                // plate layout is created anyway.
                session.Instrument = instrument;
                session.PlateLayout = new PlateLayout { Id = Guid.NewGuid() };

                if (instrument != null)
                {
                    // instrumentType stays null when no instrument was found, and the template
                    // lookup is then made with a null type.
                    instrumentType = instrument.InstrumentType;
                }
                var plateTemplate = Repository.Instance.GetUserDefaultPlateTemplate(currentUser.Sid, instrumentType);
                // Base implementation does nothing; derived services fill the layout from the
                // template.
                AddDefaultsToPlateLayout(session.PlateLayout, plateTemplate);
            }

            session.User = currentUser;
            session.Name = Platform_Domain.NewSession_DefaultName;
            // Creation time is stored in UTC so it compares across machines.
            session.CreationTime = DateTime.UtcNow;

            // do not set time zone here as it is not always the same as the users's even for the same instrument

            SetDefaultValues(session);

            return session;
        }

        /// <inheritdoc cref="ISessionService.AddDefaultsToPlateLayout" />
        public virtual void AddDefaultsToPlateLayout(PlateLayout plateLayout, PlateTemplate template)
        {
            // not needed for empty implemetation
        }

        /// <inheritdoc />
        public virtual RetValSessionBoolString SessionSaveAs(Session session, string message, string path)
        {
            throw new NotImplementedException("Not implemented in base class");
        }

        /// <inheritdoc cref="ISessionService.SessionSaveAsNew" />
        public virtual RetValSessionBoolString SessionSaveAsNew(Session session, string message, string path)
        {
            throw new NotImplementedException("Not implemented in base class");
        }

        /// <inheritdoc cref="ISessionService.CloneWithNewGuids" />
        public virtual Session CloneWithNewGuids(Session session)
        {
            throw new NotImplementedException("Not implemented in base class");
        }

        /// <inheritdoc />
        public bool TryLockSession(string path, string userSid)
        {
            // userSid is not used here.
            if (GetLockStatus(path))
            {
                // Already locked, including by this same caller, gives false with no change.
                return false;
            }

            // The repository checks and locks in one change, so of two callers at once only one
            // gets true.
            return Repository.Instance.LockSession(path);
        }

        /// <inheritdoc />

        public bool TryReleaseSession(string path)
        {
            // Releasing a session that is not locked gives false and leaves the repository
            // untouched.
            if (!GetLockStatus(path))
            {
                return false;
            }

            // trying to unlock the session was successful
            Repository.Instance.UnlockSession(path);
            return true;
        }

        /// <inheritdoc cref="ISessionService.GetLayoutManager" />
        public virtual ILayoutManager GetLayoutManager()
        {
            throw new NotImplementedException("Not implemented in base class");
        }

        /// <inheritdoc cref="ISessionService.GetProtocolRules" />
        public virtual IProtocolRules GetProtocolRules(Session session)
        {
            throw new NotImplementedException("Not implemented in base class");
        }

        /// <inheritdoc cref="ISessionService.GetProtocolManager" />
        public virtual IStepManager GetProtocolManager(Protocol protocol, IProtocolRules rules)
        {
            throw new NotImplementedException("Not implemented in base class");
        }

        /// <inheritdoc cref="ISessionService.GetResultRules" />
        public virtual IResultRules GetResultRules(Session session)
        {
            throw new NotImplementedException("Not implemented in base class");
        }

        /// <inheritdoc cref="ISessionService.GetResultManager" />
        public virtual IResultManager GetResultManager(Protocol protocol, IResultRules rules)
        {
            throw new NotImplementedException("Not implemented in base class");
        }

        /// <inheritdoc cref="ISessionService.FixReferences" />
        public virtual void FixReferences(Session session)
        {
            // nothing to fix
        }

        /// <inheritdoc cref="ISessionService.SetResultDisable" />
        public virtual bool SetResultDisable(Session session, List<Guid> resultId, bool disabled)
        {
            throw new NotImplementedException("Not implemented in base class");
        }

        /// <summary>
        /// Filles a data storage that can be used for exporting the session.
        /// </summary>
        /// <param name="log">The storage whith the data.</param>
        /// <param name="session">The session.</param>
        protected virtual void FillViewData(ExecutionLog log, Session session)
        {
            // not needed for empty implemetation
        }

        /// <summary>
        /// Sets default values for a session.
        /// </summary>
        /// <param name="session">The session.</param>
        protected virtual void SetDefaultValues(Session session)
        {
            // not needed for empty implemetation
        }

        // gets the locked state of a session
        private bool GetLockStatus(string path)
        {
            return Repository.Instance.IsSessionLocked(path);
        }

        private void SetEvents()
        {
            // Session temporary status update
            var disposable = EventPublisher.GetEvent<SessionUpdatedEvent>().Where(
                    e => e.Sender != this && e.State == SessionUpdateState.Temporary)
                .Subscribe(
                    e =>
                    {
                        TemporarySessionUpdated?.Invoke(this, e.Session);
                    });

            Disposables.Add(disposable);

            // Session final update
            disposable = EventPublisher.GetEvent<SessionUpdatedEvent>().Where(
                    e => e.Sender != this && e.State == SessionUpdateState.Final)
                .Subscribe(
                    e =>
                    {
                        SessionUpdated?.Invoke(this, e.Session);
                    });

            // Both subscriptions live in Disposables so they end with the service instead of
            // outliving it.
            Disposables.Add(disposable);
        }
    }
}
