namespace ModularEngineer.ViewModel
{
    /// <summary>
    /// Viewpoint tree node. ModelSchedule only declares a field of this type and uses no member.
    /// </summary>
    public class ViewpointTree
    {
    }
}
