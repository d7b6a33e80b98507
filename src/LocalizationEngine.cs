/*
 * The program's language names: the default (source) language of every string, the fake language
 * of test translations (the text reversed) and the cultures of language names.
 */
namespace Zalbevan
{
    using System;
    using System.Globalization;

    public static class LocalizationEngine
    {
        /// <summary>The language the program's own strings are written in.</summary>
        public const String DefaultLanguage = "en-US";

        /// <summary>The pseudo-locale whose translations are the source texts reversed.</summary>
        public const String FakeLanguage = "qps-ploc";

        /// <summary>The text of a plugin's reset action; {0} is the name of what is reset.</summary>
        public const String ResetDisplayNameTemplate = "Reset {0}";

        /// <summary>The culture of the language; the invariant culture for no language or one this system does not know.</summary>
        public static CultureInfo GetCultureInfo(String language)
        {
            if (String.IsNullOrEmpty(language))
            {
                return CultureInfo.InvariantCulture;
            }

            try
            {
                return CultureInfo.GetCultureInfo(language);
            }
            catch (CultureNotFoundException)
            {
                return CultureInfo.InvariantCulture;
            }
        }
    }
}
