using System;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Platform.SharedComponents
{
    /// <summary>
    /// The platform's rights rule.
    /// </summary>
    public static class MIPAuthorization
    {
        /// <summary>
        /// True when one of the user's groups in storage holds a privilege for at least one of the activities.
        /// </summary>
        public static bool RequireRightsFor(User user, params Activity[] activities)
        {
            throw new NotImplementedException();
        }
    }
}
