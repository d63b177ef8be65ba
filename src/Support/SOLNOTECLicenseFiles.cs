/*
 * Reads a driver's version from its assembly. It checks no licence.
 */
namespace SOLNOTEC.Support
{
    using System.Reflection;

    public static class SOLNOTECLicenseFiles
    {
        /// <returns>The assembly's version as text, or empty when it has none</returns>
        public static string driverVersion(Assembly assembly)
        {
            return assembly?.GetName().Version?.ToString() ?? string.Empty;
        }
    }
}
