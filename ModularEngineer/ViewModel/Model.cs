/*
 * Plain holder of a model's name, size, upload date, original name and Id, all strings that start
 * empty rather than null.
 */
namespace ModularEngineer.ViewModel
{
    public class Model
    {
        public string ModelName { get; set; } = string.Empty;
        public string ModelSize { get; set; } = string.Empty;
        public string UploadDate { get; set; } = string.Empty;
        public string OriginalName { get; set; } = string.Empty;
        public string ModelID { get; set; } = string.Empty;
    }
}
