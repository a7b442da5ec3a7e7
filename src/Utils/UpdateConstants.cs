/*
 * Holds this build's version string and the settings used by update checks.
 */
namespace TorviLor.Utils
{
    public class UpdateConstants
    {
        public const string CurrentVersionStr = "1.6.3.7";
        public static string SupportVersionStr = "";
        public static bool IsSupported()
        {
            // A Windows ReleaseId below 1608 reports unsupported, including the -1 returned when
            // no ReleaseId could be parsed.
            if (Utilities.GetReleaseId() < 1608)
            {
                return false;
            }
            return true;
        }

        // Default: https://api.github.com/repos/example-vendor/example-app/releases
        public static string ApiUrl => Properties.Settings.Default.UpdateApiUrl;
    }
}
