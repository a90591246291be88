// Stand-in for the WebView2 control of the NuGet package Microsoft.Web.WebView2
// (namespace Microsoft.Web.WebView2.WinForms). It draws nothing itself: its CoreWebView2 starts
// Debian's Chromium over the control's place on the screen (see Core.cs).
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }
        public CoreWebView2 CoreWebView2 { get; private set; }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 != null) return;
            var env = environment ?? await CoreWebView2Environment.CreateAsync();
            CoreWebView2 = new CoreWebView2(env, this);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) CoreWebView2?.Dispose();
            base.Dispose(disposing);
        }
    }
}
