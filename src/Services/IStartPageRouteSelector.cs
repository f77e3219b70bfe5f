/*
 * Declares an asynchronous lookup that picks the return URL for a login model and can be
 * cancelled.
 */
using Briraria.Platform.Identity.Model;
using System.Threading;
using System.Threading.Tasks;

namespace Briraria.Delo.Identity.Module.Services
{
	public interface IStartPageRouteSelector
	{
		Task<string> GetReturnUrlAsync(ILoginModel model, CancellationToken cancellationToken = default);
	}
}
