// A stand-in for CefSharp.Wpf.NETCore, written from the callers: objects are kept by name, and no
// page is there to call them.
namespace CefSharp;

public class JavascriptObjectRepository
{
    private readonly Dictionary<string, object> objects = new Dictionary<string, object>();

    public void Register(string name, object objectToBind, bool isAsync = false)
    {
        objects[name] = objectToBind;
    }
}
