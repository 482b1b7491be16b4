using EnsureThat;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ColorMatch.Util.Localization.Util
{
    /// <summary>
    /// Converts between .Net culture names (e.g. en-GB) and Godot locale strings (e.g. en_GB).
    /// </summary>
    public static class LocaleString
    {
        /// <summary>
        /// Built once from every culture .Net knows; lookups ignore case.
        /// </summary>
        private static HashSet<string> DotNetCultures = new HashSet<string>(
            CultureInfo.GetCultures(CultureTypes.AllCultures).Select(ci => ci.Name),
            StringComparer.OrdinalIgnoreCase
        );

        private static HashSet<string> GodotLocales = new HashSet<string>();

        public static CultureInfo ToCultureInfo(string godotLocale)
        {
            string cultureName = ToCultureName(godotLocale);

            return cultureName != null ? CultureInfo.GetCultureInfo(cultureName) : null;
        }

        public static string ToCultureName(string godotLocale)
        {
            // This throws instead of returning null, so callers passing OS locales must expect an
            // exception.
            if (godotLocale.Contains("."))
            {
                // We can't convert locales with character sets, these have no .Net equivalent
                throw new NotSupportedException("Character sets are not supported when converting locales.");
            }

            // Replace underscore with hyphen
            string canonId = godotLocale.Replace('_', '-');

            // Validate it is a known .Net culture
            if (!DotNetCultures.Contains(canonId))
            {
                // An unknown name gives null rather than throwing; ToCultureInfo passes that null
                // on.
                return null;
            }

            // Keeps the caller's casing, e.g. 'en_gb' returns 'en-gb'.
            return canonId;
        }

        public static string FromCultureInfo(CultureInfo ci)
        {
            // An invariant culture has no name to convert, so we fall back to "en"
            while (!ci.Equals(CultureInfo.InvariantCulture))
            {
                // Example: 'pt-BR' becomes 'pt_BR'.
                return ci.Name.Replace('-', '_');
            }

            return "en";
        }

        /// <summary>
        /// Convenience method to test if a string is a supported .Net culture
        /// </summary>
        public static bool IsDotNetCulture(string cultureString) => DotNetCultures.Contains(cultureString);
    }
}
