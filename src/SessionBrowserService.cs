/*
 * Gives a user's recent sessions and pin changes straight from the shared Repository.Instance. It
 * also turns BrowserUpdateEvent messages about opened or deleted sessions into the
 * RecentListUpdated event. The subscription is set up once, in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.Domain.FileSerialization;
using Brimerel.MIP.Platform.FileStorage;

namespace Brimerel.MIP.Platform.ApplicationServices
{
    /// <inheritdoc cref="ISessionBrowserService" />
    public class SessionBrowserService : BaseService, ISessionBrowserService
    {
        /// <inheritdoc cref="BaseService" />
        public SessionBrowserService(ILog log, IEventPublisher eventPublisher, IAuthorization authorization)
            : base(log, eventPublisher, authorization)
        {
            // No separate start call is needed, because the subscription exists as soon as the
            // service is built.
            SetEvents();
        }

        /// <inheritdoc cref="ISessionBrowserService.RecentListUpdated" />
        public event EventHandler<Guid> RecentListUpdated;

        /// <inheritdoc cref="ISessionBrowserService.GetRecentSessions" />
        public IEnumerable<RecentSessionPersistClass> GetRecentSessions(string userSid)
        {
            // userSid is passed through unchanged, and any filtering or ordering is left to the
            // repository.
            return Repository.Instance.GetRecentSessions(userSid);
        }

        /// <inheritdoc cref="ISessionBrowserService.ChangeIsPinned" />
        public RecentSessionPersistClass ChangeIsPinned(string userSid, string path, bool ispinned)
        {
            return Repository.Instance.ChangeIsPinned(userSid, path, ispinned);
        }

        /// <summary>
        /// Only Opened and Delete updates pass the filter, and other Status values raise nothing.
        /// </summary>
        private void SetEvents()
        {
            // Session path update
            var disposable = EventPublisher.GetEvent<BrowserUpdateEvent>()
                .Where(s => (s.UpdateType == Status.Opened || s.UpdateType == Status.Delete)).Subscribe(
                    o =>
                    {
                        // The argument is always Guid.Empty, so listeners learn only that the list
                        // changed and must call GetRecentSessions again.
                        RecentListUpdated?.Invoke(this, Guid.Empty);
                    });
            // The subscription is kept in the inherited Disposables collection rather than
            // discarded.
            Disposables.Add(disposable);
        }
    }
}
