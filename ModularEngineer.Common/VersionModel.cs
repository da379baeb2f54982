/*
 * Describes one published version: its id, title, number, two download URLs and creation time,
 * with content given both per language and as one string.
 */
namespace ModularEngineer.Common
{
    public class VersionModel
    {
        public Guid Id { get; set; }

        public string Title { get; set; }

        public string Number { get; set; }

        public string DownloadUrl { get; set; }

        public string FullDownloadUrl { get; set; }

        public DateTime CreationTime { get; set; }

        public List<VersionLanguageDto> Contents { get; set; }
        public string Content { get; set; }
    }
}
