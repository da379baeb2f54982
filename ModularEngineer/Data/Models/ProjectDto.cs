namespace ModularEngineer.Data.Models
{
    /// <summary>
    /// A project row of ProjectListViewModel; no member of it is read yet.
    /// </summary>
    public class ProjectDto
    {
    }
}
