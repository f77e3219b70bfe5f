/*
 * Declares an asynchronous check that takes session-collision parameters and returns a sign-in
 * result, with optional cancellation.
 */
using Briraria.Platform.Identity;
using System.Threading;
using System.Threading.Tasks;

namespace Briraria.Delo.Identity.Module.Services
{
	public interface ISessionCollisionChecker
	{
		Task<BrirariaSignInResult> CheckAsync(SessionCollisionCheckerParams parms, CancellationToken cancellationToken = default);
	}
}
