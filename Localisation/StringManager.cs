namespace LanleLia.Localisation
{
    using LanleLia.Squid.Languages;

    /// <summary>
    /// Looks up the program's localised strings by name, in the same resources as <see cref="Language"/>:
    /// measurement value names ("LAeq", "ProjLex8"), status and error keys and update-stage labels.
    /// </summary>
    public static class StringManager
    {
        /// <summary>
        /// Gets the localised text stored under a name, in the culture of <see cref="Language.Culture"/>.
        /// </summary>
        /// <param name="name">The name of the string, e.g. a measurement value name.</param>
        /// <returns>The localised text, or the name itself when there is no entry for it.</returns>
        public static string GetString(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return name;
            }

            string value = Language.ResourceManager.GetString(name, Language.Culture);
            return value ?? name;
        }
    }
}
