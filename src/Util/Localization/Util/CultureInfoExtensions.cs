/*
 * Adds IsParentOf, which climbs child's Parent chain up to the invariant culture and reports
 * whether ci appears above child. 'en' is a parent of 'en-NZ' but not of itself, and the invariant
 * culture is a parent of every other culture.
 */
using EnsureThat;
using System.Globalization;

namespace ColorMatch.Util.Localization.Util
{
    public static class CultureInfoExtensions
    {
        public static bool IsParentOf(this CultureInfo ci, CultureInfo child)
        {
            EnsureArg.IsNotNull(child);

            while (!child.Equals(CultureInfo.InvariantCulture))
            {
                // Chances are child is SpecificCulture, but ci is NeutralCulture
                child = child.Parent;

                if (child.Equals(ci))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
