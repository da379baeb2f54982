// A stand-in for CefSharp.Wpf.NETCore, written from the callers: no page is there to call the
// registered objects, so none is kept.
namespace CefSharp;

public class JavascriptObjectRepository
{
    public void Register(string name, object objectToBind, bool isAsync = false)
    {
    }
}
