namespace ModularEngineer.ViewModel
{
    /// <summary>
    /// A schedule of a converted model (a row of its database); plain data holder that raises no
    /// change notices.
    /// </summary>
    public class ModelScheduleDto
    {
        public int id { get; set; }
        public string name { get; set; }
        public string fileName { get; set; }
    }
}
