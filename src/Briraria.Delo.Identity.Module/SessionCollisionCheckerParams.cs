/*
 * Declares a public parameter class that has no members, fields or behavior.
 */
using Briraria.Platform.AppSettings;
using Briraria.Platform.Identity.Auth.Module;

namespace Briraria.Delo.Identity.Module;

public class SessionCollisionCheckerParams
{
}
