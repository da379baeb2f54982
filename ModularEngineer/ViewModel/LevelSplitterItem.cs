namespace ModularEngineer.ViewModel
{
    /// <summary>
    /// One level of LevelSplitterViewModel; Percentage is its share of 100.
    /// </summary>
    public class LevelSplitterItem
    {
        public int Level { get; set; }
        public string LevelName { get; set; }
        public double Percentage { get; set; }
    }
}
