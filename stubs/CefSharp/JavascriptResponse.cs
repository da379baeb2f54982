// A stand-in for CefSharp.Wpf.NETCore, written from the callers.
namespace CefSharp;

/// <summary>The outcome of EvaluateScriptAsync.</summary>
public class JavascriptResponse
{
    public bool Success { get; set; }

    public object Result { get; set; }
}
