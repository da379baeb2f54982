namespace ModularEngineer.Data.Models
{
    /// <summary>
    /// A property value and how many property rows carry it (one custom-tree child each).
    /// </summary>
    public class PropDto
    {
        public string PropValue { get; set; }
        public int PropCount { get; set; }
    }
}
