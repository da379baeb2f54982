// A stand-in for CefSharp.Wpf.NETCore, written from the callers: the settings are kept, not applied.
namespace CefSharp.Wpf;

public class CefSettings
{
    public string CachePath { get; set; }

    public Dictionary<string, string> CefCommandLineArgs { get; } = new Dictionary<string, string>();
}
