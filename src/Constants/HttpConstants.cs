/*
 * Defines the name of the CrossHost HTTP header as one shared constant.
 */
namespace Briraria.Delo.Identity.Module.Constants
{
	public static class HttpConstants
	{
		public const string CrossHostHeaderName = "CrossHost";
	}
}
