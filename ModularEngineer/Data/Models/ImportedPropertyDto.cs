namespace ModularEngineer.Data.Models
{
    /// <summary>
    /// One cell of an imported property sheet: the element's ExternalId, the column header
    /// "set--name" as PropertyType, and the cell text.
    /// </summary>
    public class ImportedPropertyDto
    {
        public string ExternalId { get; set; }
        public string PropertyType { get; set; }
        public string PropertyValue { get; set; }
    }
}
