/*
 * Names the Terminate, LicenseTechWarning and LicenseWarning login-condition operation codes as
 * string constants.
 */
namespace Briraria.Delo.Identity.Module
{
	public static class DeloOperationCode
	{
		public const string Terminate = "Terminate";
		public const string LicenseTechWarning = "LicenseTechWarning";
		public const string LicenseWarning = "LicenseWarning";
	}
}
