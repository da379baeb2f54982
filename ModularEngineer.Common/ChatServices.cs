namespace ModularEngineer.Common;

/// <summary>
/// App imports this class's members with <c>using static</c>; the only one it names is
/// GlobalUserService, the type of App.UserService, which nothing assigns or reads yet.
/// </summary>
public static class ChatServices
{
    public class GlobalUserService
    {
    }
}
