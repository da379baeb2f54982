// A stand-in for CefSharp.Wpf.NETCore, written from the callers: no Chromium is started.
using CefSharp.Wpf;

namespace CefSharp;

/// <summary>
/// The browser runtime's start and stop. IsInitialized is null before Initialize, true after it,
/// false after Shutdown.
/// </summary>
public static class Cef
{
    public static bool? IsInitialized { get; private set; }

    public static bool Initialize(CefSettings settings)
    {
        IsInitialized = true;
        return true;
    }

    public static void Shutdown()
    {
        IsInitialized = false;
    }
}
