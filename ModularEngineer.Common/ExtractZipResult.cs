namespace ModularEngineer.Common;

/// <summary>
/// What Tools.ExtractZip read from a package's convertInfo.json: code 1 on success, -1 on failure.
/// </summary>
public class ExtractZipResult
{
    public int code { get; set; }
    public double fileSize { get; set; }
    public string suffix { get; set; } = string.Empty;
    public string software { get; set; } = string.Empty;
}
