// Stand-in for Microsoft.Web.WebView2.WinForms: a plain control that writes which page it shows.
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    public CoreWebView2 CoreWebView2 { get; private set; }
    public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
    {
        // The environment argument is ignored here, whereas the real control builds its browser
        // from it.
        CoreWebView2 ??= new CoreWebView2(this);
        return Task.CompletedTask;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Color.White, TextFormatFlags.WordBreak);
    }
}
