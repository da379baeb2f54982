/*
 * Pairs a language code with the content text written in that language.
 */
namespace ModularEngineer.Common
{
    public class VersionLanguageDto
    {
        public string LanguageCode { get; set; }

        public string Content { get; set; }
    }
}
