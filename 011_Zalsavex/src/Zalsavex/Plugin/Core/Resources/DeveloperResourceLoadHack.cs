using System;
using System.Globalization;

namespace Zalsavex.Plugin.Core.Resources
{
    /// <summary>
    /// When debugging locally, strings are not localized because the installer isn't used. This class
    /// overrides the culture settings to force localization.
    /// </summary>
    public static class DeveloperResourceLoadHack
    {
        /// <summary>
        /// Sets the UI culture of the current thread from the value set in a Windows environment variable.
        /// Returns an error message when the value is not a valid culture, otherwise an empty string.
        /// </summary>
        public static string ForceSpecificLocalizationCulture()
        {
            string? forceCulture = Environment.GetEnvironmentVariable("ZALSAVEX_FORCE_CULTURE");

            // If the variable is unset or empty, the current culture is left unchanged and an
            // empty string is returned.
            if (!string.IsNullOrEmpty(forceCulture))
            {
                // "invariant" is matched without regard to case, because it is not a culture name
                // that GetCultureInfo accepts directly.
                if (string.Equals(forceCulture, "invariant", StringComparison.OrdinalIgnoreCase))
                {
                    System.Threading.Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
                }
                else
                {
                    try
                    {
                        // Only the current thread's UI culture is changed. Other threads keep
                        // their own.
                        System.Threading.Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo(forceCulture);
                    }
                    catch (Exception)
                    {
                        // An invalid name is reported back to the caller rather than thrown, and
                        // the culture stays as it was.
                        return Zalsavex.Plugin.Resources.ErrorMessages.EnvironmentVariable_InvalidForceCulture + ": " + forceCulture;
                    }
                }
            }

            return string.Empty;
        }
    }
}
