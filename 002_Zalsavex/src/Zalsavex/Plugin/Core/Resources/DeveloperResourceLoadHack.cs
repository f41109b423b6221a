/*
 * Lets the ZALSAVEX_FORCE_CULTURE environment variable override the current thread's UI culture.
 * It returns an error message for an unknown culture name and an empty string otherwise.
 */
using System;
using System.Globalization;
using System.Threading;
using Zalsavex.Plugin.Resources;

namespace Zalsavex.Plugin.Core.Resources
{
    public static class DeveloperResourceLoadHack
    {
        /// <remarks>
        /// Is forcing the localization language by getting an environment variable.
        /// @returns error message, is empty if there is no error.
        /// </remarks>
        public static string ForceSpecificLocalizationCulture()
        {
            string forcedCulture = Environment.GetEnvironmentVariable("ZALSAVEX_FORCE_CULTURE");
            // An unset or empty variable leaves the culture unchanged.
            if (!String.IsNullOrEmpty(forcedCulture))
            {
                // The word "invariant", in any letter case, maps to the invariant culture instead
                // of being looked up as a culture name.
                if (String.Equals(forcedCulture, "invariant", StringComparison.OrdinalIgnoreCase))
                {
                    Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
                }
                else
                {
                    try
                    {
                        Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo(forcedCulture);
                    }
                    catch (Exception)
                    {
                        // A name that GetCultureInfo rejects leaves the culture unchanged. The
                        // returned text is the localized error, then ": ", then the rejected
                        // value.
                        return ErrorMessages.EnvironmentVariable_InvalidForceCulture + ": " + forcedCulture;
                    }
                }
            }
            return String.Empty;
        }
    }
}
