// Stand-in for the platform's sign-in: the user signed in and the edition are handed in, and the
// user's rights come from the platform's rule in MIPAuthorization.
using System.Linq;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.SharedComponents;

namespace Brimerel.MIP.Stubs
{
    /// <summary>
    /// Authorization of the signed-in user, with the rights that MIPAuthorization gives.
    /// </summary>
    public class SignedInAuthorization : IAuthorization
    {
        private readonly User _user;

        public SignedInAuthorization(User user, ApplicationVersion applicationVersion)
        {
            _user = user;
            ApplicationVersion = applicationVersion;
        }

        public ApplicationVersion ApplicationVersion { get; private set; }

        public User GetCurrentUser()
        {
            return _user;
        }

        public bool HasRightsForAny(params Activity[] activities)
        {
            return MIPAuthorization.RequireRightsFor(_user, activities);
        }

        public bool HasRightsForAll(params Activity[] activities)
        {
            return HasRightsForAll(_user, activities);
        }

        public bool HasRightsForAll(User user, params Activity[] activities)
        {
            return activities.All(a => MIPAuthorization.RequireRightsFor(user, a));
        }
    }
}
