/*
 * Shared constant strings for DeepL tag handling and instructions, stored as delimited text.
 */
namespace QUALARA.TranslationService
{
    internal static class TranslationDefaults
    {
        // tag handling
        public const string DeepLInstructions = "Do not convert units. Keep measurements exactly as written (e.g., '186 mm' must stay '186 mm'); translate the html tag '<br>' always to upper case";
        /// <summary>
        /// Entries are separated by semicolons, and each entry is a run of two or three line-break
        /// tags.
        /// </summary>
        public const string HtmlContentIgnoreTags = "<br><br>;<br><br><br>";

        // languages to exclude from DeepL instructions
        public const string DeepLInstructionsExcludedLanguages = "nb,uk";
    }
}
