// A stand-in for CefSharp.Wpf.NETCore, written from the callers. The callers import these two
// namespaces and use nothing from them; a namespace exists only with a type in it.
namespace CefSharp.Web
{
    internal static class NamespaceMarker
    {
    }
}

namespace CefSharp.SchemeHandler
{
    internal static class NamespaceMarker
    {
    }
}
