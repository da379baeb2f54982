/*
 * Holds a numeric code, a message that defaults to empty, and an untyped data payload.
 */
namespace ModularEngineer.Common;

public class ResultModel
{
    public int code { get; set; }
    public string msg { get; set; } = string.Empty;
    public object? data { get; set; }
}
