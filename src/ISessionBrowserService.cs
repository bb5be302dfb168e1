using System;
using System.Collections.Generic;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.Domain.FileSerialization;

namespace Brimerel.MIP.Platform.ApplicationServices
{
    /// <summary>
    /// The recent sessions of the users.
    /// </summary>
    public interface ISessionBrowserService : IApplicationService
    {
        /// <summary>
        /// The recent list should be read again.
        /// </summary>
        event EventHandler<Guid> RecentListUpdated;

        /// <summary>
        /// The user's recent sessions.
        /// </summary>
        IEnumerable<RecentSessionPersistClass> GetRecentSessions(string userSid);

        /// <summary>
        /// Pins or unpins a recent session of the user.
        /// </summary>
        RecentSessionPersistClass ChangeIsPinned(string userSid, string path, bool ispinned);
    }
}
