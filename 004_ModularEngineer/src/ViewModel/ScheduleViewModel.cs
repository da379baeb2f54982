namespace ModularEngineer.ViewModel
{
    /// <summary>
    /// Plain data holder that raises no change notices.
    /// </summary>
    public class ScheduleViewModel
    {
        public int id { get; set; }
        public string name { get; set; }
        public string fileName { get; set; }
    }
}
