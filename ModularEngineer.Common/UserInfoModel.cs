/*
 * Holds a client-lock flag and a user name defaulting to admin.
 */
namespace ModularEngineer.Common;

public class UserInfoModel
{
    public bool LockClient { get; set; }

    public string UserName = "admin";
}
