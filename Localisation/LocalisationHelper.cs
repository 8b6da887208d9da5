namespace LanleLia.Localisation
{
    using System.Globalization;
    using LanleLia.Squid.Languages;

    /// <summary>
    /// Tells which culture the program's text and numbers are shown in.
    /// </summary>
    public static class LocalisationHelper
    {
        /// <summary>
        /// Gets the culture chosen in the settings (<see cref="Language.Culture"/>), or the thread's
        /// current culture when none is chosen.
        /// </summary>
        public static CultureInfo GetCurrentCulture()
        {
            return Language.Culture ?? CultureInfo.CurrentCulture;
        }
    }
}
