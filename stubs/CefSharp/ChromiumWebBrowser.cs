// A stand-in for CefSharp.Wpf.NETCore, written from the callers: no page is rendered and no
// script is run; the control shows a plain text saying so.
using System.Windows;
using System.Windows.Controls;

namespace CefSharp.Wpf;

public class ChromiumWebBrowser : ContentControl
{
    private const string NoPage = "No page is rendered here: the embedded browser is a stand-in.";

    private readonly TextBlock text = new TextBlock
    {
        Text = NoPage,
        TextWrapping = TextWrapping.Wrap,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center
    };

    private string address;

    public ChromiumWebBrowser()
    {
        Content = text;
    }

    public string Address
    {
        get => address;
        set
        {
            address = value;
            text.Text = NoPage + Environment.NewLine + value;
        }
    }

    public JavascriptObjectRepository JavascriptObjectRepository { get; } = new JavascriptObjectRepository();

    public Task ExecuteScriptAsync(string script)
    {
        return Task.CompletedTask;
    }

    public Task<JavascriptResponse> EvaluateScriptAsync(string script)
    {
        return Task.FromResult(new JavascriptResponse { Success = false });
    }
}
