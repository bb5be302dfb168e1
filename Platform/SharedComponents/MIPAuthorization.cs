using System;
using System.Linq;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.FileStorage;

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
            return Repository.Instance.GetAllUserGroups()
                    .Where(g => g.UserSids.Contains(user.Sid))
                    .Any(g => g.Privileges.Any(p => activities.Contains(p.Activity)));
        }
    }
}
