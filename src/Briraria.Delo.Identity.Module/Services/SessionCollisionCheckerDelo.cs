/*
 * Decides whether a sign-in may proceed by loading every session of the current user and failing
 * when any of them has no App value. A failure carries the ANOTHER_SESSION error and the terminate
 * route for the caller to follow.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Briraria.Delo.Identity.Module.Localization;
using Briraria.Delo.Platform.Storage.Model;
using Briraria.Platform.Identity;

namespace Briraria.Delo.Identity.Module.Services
{
    public class SessionCollisionCheckerDelo : ISessionCollisionChecker
    {
        protected readonly IUserManager<IUserCl, long> UserManager;
        protected readonly ISessionManager<IWapiSession, long> SessionManager;

        public SessionCollisionCheckerDelo(
            IUserManager<IUserCl, long> userManager,
            ISessionManager<IWapiSession, long> sessionManager)
        {
            UserManager = userManager;
            SessionManager = sessionManager;
        }

        public virtual async Task<BrirariaSignInResult> CheckAsync(
            SessionCollisionCheckerParams parms,
            CancellationToken cancellationToken = default)
        {
            // The cast requires the registered session manager to be SessionManagerDelo, and the
            // current user's IsnLclassif must have a value; otherwise the cast or .Value throws.
            var sessions = await ((SessionManagerDelo)SessionManager)
                .GetSessionsByUserIdAsync(UserManager.CurrentUser.IsnLclassif.Value, cancellationToken);
            if (sessions.Any(p => p.App == null))
            {
                return BrirariaSignInResult.Fail(BusinessErrors.ANOTHER_SESSION, "ANOTHER_SESSION",
                    "/identity/terminate");
            }

            return BrirariaSignInResult.Success();
        }
    }
}
