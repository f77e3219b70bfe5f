/*
 * Default start-page selector: it returns the login model's return URL unchanged, wrapped in an
 * already completed task.
 */
using System.Threading;
using System.Threading.Tasks;
using Briraria.Platform.Identity.Model;

using static Briraria.Platform.Identity.Extensions.LoginModelExtensions;
namespace Briraria.Delo.Identity.Module.Services
{
    internal class StartPageRouteSelectorBase : IStartPageRouteSelector
    {
        public Task<string> GetReturnUrlAsync(ILoginModel model, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(model.ReturnUrl());
        }
    }
}
