/*
 * Holds a license key string in a mutable public static field.
 */
namespace Velletra.RtcCommon
{
    public static class LicenseInfo
    {
        public static string fmLicenseKey =
            "YOUR_LICENSE_KEY";
    }
}
