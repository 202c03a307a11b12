// Stand-in do controle Microsoft.Web.WebView2.WinForms.WebView2: sem Edge, pinta o endereço e o resultado da navegação.
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    private Uri? source;
    private Color fundo = Color.White;
    private string resultado = "";

    public WebView2() => ResizeRedraw = true;

    public CoreWebView2? CoreWebView2 { get; private set; }
    public double ZoomFactor { get; set; } = 1;
    public Uri? Source { get => source; set { source = value; Invalidate(); } }
    public Color DefaultBackgroundColor { get => fundo; set { fundo = value; Invalidate(); } }

    /// <summary>
    /// Completes at once and ignores the environment. The real control starts the browser
    /// asynchronously and sets CoreWebView2 only after that finishes.
    /// </summary>
    public Task EnsureCoreWebView2Async(CoreWebView2Environment ambiente)
    {
        CoreWebView2 ??= new CoreWebView2(this);
        return Task.CompletedTask;
    }

    internal void Mostrar(Uri? endereco, string texto)
    {
        source = endereco;
        resultado = texto;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(fundo);
        using var pincel = new SolidBrush(fundo.GetBrightness() < 0.5 ? Color.White : Color.Black);
        e.Graphics.DrawString((source?.ToString() ?? "(sem endereço)") + "\n" + resultado, Font, pincel, ClientRectangle);
    }
}
