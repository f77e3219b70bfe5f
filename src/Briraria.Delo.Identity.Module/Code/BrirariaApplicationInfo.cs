/*
 * Plain settings holder whose string properties are filled from the ApplicationInfo configuration
 * section when the identity services are registered.
 */
namespace Briraria.Delo.Identity.Module.Code
{
    public class BrirariaApplicationInfo
    {
        public string Name { get; set; }
        public string Copyright { get; set; }
        public string Support { get; set; }
        public string SupportUrl { get; set; }
        public string Version { get; set; }
        public string AppVersion { get; set; }
    }
}
