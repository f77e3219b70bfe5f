/*
 * Accepts a stored session for the current request when its application server equals the current
 * HTTP context's backend address, or when the request carries a CrossHost header of any value.
 */
using System.Linq;
using System.Threading.Tasks;
using Briraria.Delo.Platform.Storage.Model;
using Briraria.Platform.Identity.Extensions;
using Microsoft.AspNetCore.Http;

namespace Briraria.Delo.Identity.Module.Services
{
    public class SessionCrossHostValidator
    {
        private readonly IHttpContextAccessor _contextAccessor;

        public SessionCrossHostValidator(IHttpContextAccessor contextAccessor)
        {
            _contextAccessor = contextAccessor;
        }

        public virtual Task<bool> ValidateAsync(IWapiSession session)
        {
            var backendAddress = _contextAccessor.HttpContext.GetBackendAddress();
            // The header key is matched with case-sensitive string equality, so a differently
            // cased name does not pass.
            var isValid = session.AppServer == backendAddress
                          || _contextAccessor.HttpContext.Request.Headers.Any(h => h.Key == "CrossHost");
            return Task.FromResult(isValid);
        }
    }
}
