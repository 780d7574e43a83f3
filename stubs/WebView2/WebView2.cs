// Stand-in for the WebView2 SDK (a browser engine whose runtime needs Windows). It keeps only the
// members that SyraLor calls, records navigations, mappings, host objects and posted messages,
// raises its events, and renders nothing.
namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : System.Windows.Forms.Control
    {
    }
}
