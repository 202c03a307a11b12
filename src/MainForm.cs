/*
 * Hosts a web panel in a WebView2 control inside a desktop window, with a fallback settings bar
 * for zoom, printer and test print, an update banner, a full-window mandatory-update screen, a
 * footer status line and a tray icon. The constructor builds and docks every control and defers
 * Start to the Shown event. The page talks back through web messages whose "nb" field names the
 * request, and AtenderPedidoDaPagina dispatches them; the first message that is neither "tentar"
 * nor "barra" marks the panel as having taken over, which hides the settings bar and footer. The
 * title bar follows the page's top color through DWM attributes, and that color and the window
 * bounds are kept in files so the next launch starts the same way. A close by the user only hides
 * the window to the tray, while shutdown, Task Manager, Application.Exit and the tray's exit
 * option really close it.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace RenvoNor;

public partial class MainForm : Form
{
    /// <summary>
    /// DWM attribute ids passed to DwmSetWindowAttribute; the id 19 is tried only when the call
    /// with 20 returns a nonzero HRESULT.
    /// </summary>
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;   // Win 10 2004+ e Win 11
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE_OLD = 19; // Win 10 1903
    private const int DWMWA_BORDER_COLOR = 34;               // Win 11
    private const int DWMWA_CAPTION_COLOR = 35;              // Win 11
    private const int DWMWA_TEXT_COLOR = 36;                 // Win 11

    /// <summary>
    /// SetWindowPos flags, combined so the call neither moves, resizes nor reorders the window and
    /// only makes Windows redraw its frame.
    /// </summary>
    private const uint SWP_NOSIZE = 0x0001;
    private const uint SWP_NOMOVE = 0x0002;
    private const uint SWP_NOZORDER = 0x0004;
    private const uint SWP_FRAMECHANGED = 0x0020;

    private string masterUrl = DefaultMasterUrl;
    private readonly WebView2 webView = new();
    private readonly Label status = new();
    private readonly ComboBox zoomSelect = new();
    /// <summary>
    /// Page zoom factor; the "zoom" page message stores 0 for any factor at or below zero and
    /// clamps the rest to 0.5–2.
    /// </summary>
    private double pageZoom = 1;
    private readonly ComboBox printerSelect = new();
    private string selectedPrinter = "";
    private readonly System.Windows.Forms.Timer filaTimer = new();
    private readonly System.Windows.Forms.Timer avisosTimer = new();
    private System.Windows.Forms.Timer reconexaoTimer = new();
    private string deviceId = "";
    private List<string> lojas = new();
    private DateTime lojasEm = DateTime.MinValue;
    private string sessionCookie = "";
    private string chaveDoAparelho = "";
    private string estadoDaImpressora = "";
    private string erroParaInformar = "";
    private readonly Button botaoAtualizar = new();
    private readonly Panel faixaAtualizacao = new();
    private readonly Label textoAtualizacao = new();
    private readonly LinkLabel depoisAtualizacao = new();
    /// <summary>
    /// The "Depois" link sets this 4 hours ahead, and MostrarFaixaDeAtualizacao keeps the banner
    /// hidden until then; MinValue means never postponed.
    /// </summary>
    private DateTime atualizacaoAdiadaAte = DateTime.MinValue;
    private readonly System.Windows.Forms.Timer reverAtualizacao = new();
    private readonly Panel telaObrigatoria = new();
    private readonly Label textoObrigatoria = new();
    private readonly Button botaoObrigatoria = new();
    private readonly System.Windows.Forms.Timer updateTimer = new();
    private string updateLink = "";
    private string updateVersao = "";
    private string updateSha = "";
    private readonly FlowLayoutPanel barraDeAjustes = new() { Dock = DockStyle.Top, Height = 50, Padding = new Padding(10), BackColor = BrandBg, Visible = false };
    private readonly System.Windows.Forms.Timer esperaDoPainel = new();
    private readonly NotifyIcon bandeja = new();
    private int ultimoPedidoVisto = -1;
    /// <summary>
    /// Light gray until OnHandleCreated loads a saved color; PintarBarraDeTitulo also compares
    /// against it to skip repaints of the same color.
    /// </summary>
    private Color corDaBarra = Color.FromArgb(244, 246, 251);
    private readonly Panel rodape = new();
    /// <summary>
    /// Until this moment the footer stays visible even after the panel takes over; AvisarNoRodape
    /// sets it 2 minutes ahead.
    /// </summary>
    private DateTime avisoNoRodapeAte = DateTime.MinValue;
    /// <summary>
    /// Starts true, so the window opens maximized when no saved state says otherwise.
    /// </summary>
    private bool janelaMaximizada = true;
    private DateTime ultimaRecarga = DateTime.MinValue;
    private bool zoomAutomatico = true;
    private List<PrinterOption> impressorasDetectadas = new();
    private DateTime ultimaListaPedida = DateTime.MinValue;
    private DateTime ultimaVarredura = DateTime.MinValue;

    internal const string CurrentVersion = "2.5.12";
    private const string ChaveDeInicio = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string NomeNoInicio = "NorsaRix";
    /// <summary>
    /// While one of these is true, the matching combo handler ignores selection changes, so a
    /// selection set from code is not saved or applied again.
    /// </summary>
    private bool loadingZoom;
    private bool loadingPrinters;
    /// <summary>
    /// Set by the first page message that is neither "tentar" nor "barra"; the code below never
    /// sets it back to false.
    /// </summary>
    private bool painelAssumiu;
    /// <summary>
    /// Lets AoFechar let a close through instead of hiding the window.
    /// </summary>
    private bool saindoDeVerdade;
    private bool avisouBandeja;
    private bool semConexao;
    private bool conferindoQueda;
    private bool configSyncInFlight;
    private bool atualizando;
    private bool registrandoChave;
    private bool contaSuperadmin;
    private bool ocupadoNaFila;
    private int reconexaoTentativas;
    private int confirmacoesDeVolta;
    private int impressasNaSessao;
    private string miniTerminalUrl = "";
    private DateTime miniTerminalCriadoEm = DateTime.MinValue;
    private readonly System.Windows.Forms.Timer terminalTimer = new();
    private System.Windows.Forms.Timer? volta;
    private Task<List<PrinterOption>>? varreduraEmAndamento;
    // A conferência de fora: o HttpClient não aceita trocar o Timeout depois do primeiro pedido.
    private static readonly HttpClient externo = new() { Timeout = TimeSpan.FromSeconds(6) };
    // As lojas que este computador atende, para o diagnóstico de queda.
    private string LojasEmTexto => string.Join(",", lojas);

    /// <summary>
    /// Start is hooked to Shown, so it runs after the window is on screen rather than inside the
    /// constructor.
    /// </summary>
    public MainForm()
    {
        // O "Text" aparece na title bar e na taskbar do Windows. Mudando aqui
        // troca o que o operador vê no app.
        Text = "NorsaRix";
        Width = 1280;
        Height = 800;
        MinimumSize = new Size(420, 620);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = BrandBg;

        // Ícone da janela: o mesmo do .exe. Sem isso a janela e a taskbar
        // mostram a marca genérica do Windows.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
        catch { /* sem ícone embutido: o Windows mostra o padrão */ }

        // The null-conditional call makes the button do nothing until the WebView2 core has been
        // created.
        barraDeAjustes.Controls.Add(MakeButton("Atualizar", () => webView.CoreWebView2?.Reload()));
        barraDeAjustes.Controls.Add(new Label { Text = "Zoom:", AutoSize = true, ForeColor = BrandMuted, Padding = new Padding(10, 8, 2, 0) });
        zoomSelect.DropDownStyle = ComboBoxStyle.DropDownList;
        zoomSelect.Width = 110;
        zoomSelect.SelectedIndexChanged += (_, _) =>
        {
            if (!loadingZoom && zoomSelect.SelectedItem is ZoomOption option)
            {
                pageZoom = option.Factor;
                SavePageZoom(pageZoom);
                ApplyPageZoom();
            }
        };
        barraDeAjustes.Controls.Add(zoomSelect);
        barraDeAjustes.Controls.Add(new Label { Text = "Impressora:", AutoSize = true, ForeColor = BrandMuted, Padding = new Padding(12, 8, 2, 0) });
        printerSelect.DropDownStyle = ComboBoxStyle.DropDownList;
        printerSelect.Width = 240;
        printerSelect.SelectedIndexChanged += (_, _) =>
        {
            if (!loadingPrinters && printerSelect.SelectedItem is PrinterOption option)
            {
                selectedPrinter = option.Name;
                SaveSelectedPrinter(selectedPrinter);
                status.Text = $"Impressora: {selectedPrinter}";
            }
        };
        barraDeAjustes.Controls.Add(printerSelect);
        barraDeAjustes.Controls.Add(MakeButton("Procurar impressoras", () => LoadPrinterOptions()));
        barraDeAjustes.Controls.Add(MakeButton("Imprimir teste", async () => await PrintTest()));

        botaoAtualizar.Height = 32;
        botaoAtualizar.FlatStyle = FlatStyle.Flat;
        botaoAtualizar.BackColor = BrandAccent;
        botaoAtualizar.ForeColor = Color.White;
        botaoAtualizar.Font = new Font(botaoAtualizar.Font, FontStyle.Bold);
        botaoAtualizar.FlatAppearance.BorderSize = 0;
        // MontarFaixaDeAtualizacao, called next, docks this button inside the banner and replaces
        // these colors and the hidden state, so from then on the banner's visibility decides
        // whether it shows.
        botaoAtualizar.Visible = false;
        botaoAtualizar.Click += async (_, _) => await AplicarAtualizacao();

        MontarFaixaDeAtualizacao();

        rodape.Dock = DockStyle.Bottom;
        // At least 30 px; with a font height of 15 the sum is 29, so 30 is used, and with 20 it
        // becomes 34.
        rodape.Height = Math.Max(30, status.Font.Height + 14);
        rodape.BackColor = BrandSurface;
        status.Dock = DockStyle.Fill;
        status.Padding = new Padding(10, 6, 10, 4);
        status.Text = "Iniciando NorsaRix…";
        status.BackColor = BrandSurface;
        status.ForeColor = BrandMuted;
        rodape.Controls.Add(status);

        webView.Dock = DockStyle.Fill;
        webView.DefaultBackgroundColor = BrandBg;

        MontarTelaObrigatoria();
        // WinForms docks the last-added control first, so the update banner takes the very top,
        // the settings bar sits under it, the footer takes the bottom, and the two Fill controls
        // share the rest with the mandatory screen in front of the web view whenever it is
        // visible.
        Controls.Add(telaObrigatoria);
        Controls.Add(webView);
        Controls.Add(rodape);
        Controls.Add(barraDeAjustes);
        Controls.Add(faixaAtualizacao);
        MontarBandeja();

        RestaurarJanela();
        Shown += async (_, _) => await Start();
        FormClosing += AoFechar;
        // Minimizada, a janela guarda se estava maximizada: é assim que volta da bandeja e na próxima abertura.
        Resize += (_, _) => { if (WindowState != FormWindowState.Minimized) janelaMaximizada = WindowState == FormWindowState.Maximized; };
        // Quando a janela redimensiona (usuário maximiza, arrasta ou muda DPI),
        // re-aplica o zoom automático pra página continuar enquadrada.
        webView.SizeChanged += (_, _) => { if (zoomAutomatico) ApplyPageZoom(); };
    }

    private void MontarFaixaDeAtualizacao()
    {
        // A faixa é grande de propósito: ninguém ia notar um aviso miúdo no canto.
        var altura = Math.Max(44, (int)(Font.Height * 2.6));
        // Banner height is 44 px or 2.6 times the font height, whichever is larger; a font height
        // of 20 gives 52.
        faixaAtualizacao.Dock = DockStyle.Top;
        faixaAtualizacao.Height = altura;
        faixaAtualizacao.BackColor = BrandAccent;
        faixaAtualizacao.Padding = new Padding(14, 6, 10, 6);
        faixaAtualizacao.Visible = false;

        textoAtualizacao.Dock = DockStyle.Fill;
        textoAtualizacao.ForeColor = Color.White;
        textoAtualizacao.TextAlign = ContentAlignment.MiddleLeft;
        textoAtualizacao.AutoEllipsis = true;
        textoAtualizacao.Font = new Font(Font.FontFamily, Font.Size + 0.5f, FontStyle.Bold);

        botaoAtualizar.Dock = DockStyle.Right;
        botaoAtualizar.AutoSize = true;
        botaoAtualizar.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        botaoAtualizar.Padding = new Padding(14, 0, 14, 0);
        botaoAtualizar.BackColor = Color.White;
        botaoAtualizar.ForeColor = BrandAccent;
        botaoAtualizar.Cursor = Cursors.Hand;
        botaoAtualizar.Visible = true;

        // O "Depois" esconde a faixa por 4 h.
        depoisAtualizacao.Dock = DockStyle.Right;
        depoisAtualizacao.AutoSize = true;
        depoisAtualizacao.Text = "Depois";
        depoisAtualizacao.Padding = new Padding(10, 0, 10, 0);
        depoisAtualizacao.TextAlign = ContentAlignment.MiddleCenter;
        depoisAtualizacao.LinkColor = Color.White;
        depoisAtualizacao.ActiveLinkColor = Color.White;
        depoisAtualizacao.LinkBehavior = LinkBehavior.HoverUnderline;
        depoisAtualizacao.Font = new Font(Font.FontFamily, Font.Size + 0.5f);
        depoisAtualizacao.LinkClicked += (_, _) =>
        {
            atualizacaoAdiadaAte = DateTime.Now.AddHours(4);
            faixaAtualizacao.Visible = false;
        };

        // Docking runs in reverse order of adding, so the button ends at the far right, "Depois"
        // sits to its left and the text fills what remains.
        faixaAtualizacao.Controls.Add(textoAtualizacao);
        faixaAtualizacao.Controls.Add(depoisAtualizacao);
        faixaAtualizacao.Controls.Add(botaoAtualizar);

        // Two-minute timer started elsewhere; it stops itself before awaiting CheckUpdate, so it
        // fires once per start and cannot tick again while a check is still running.
        reverAtualizacao.Interval = 120000;
        reverAtualizacao.Tick += async (_, _) =>
        {
            reverAtualizacao.Stop();
            await CheckUpdate();
        };
    }

    private void MostrarFaixaDeAtualizacao(string versao)
    {
        // The texts are refreshed even while postponed, so when the banner shows again it names
        // the latest version.
        textoAtualizacao.Text = $"Nova versão {versao} do NorsaRix disponível";
        botaoAtualizar.Text = "Atualizar agora";
        // Durante o "Depois" de 4h a faixa fica guardada.
        if (DateTime.Now < atualizacaoAdiadaAte) return;
        faixaAtualizacao.Visible = true;
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        try
        {
            // Only a 7-character value starting with '#' is accepted; a missing file, other text
            // or any read error leaves the default color.
            var salva = File.Exists(ArquivoDaBarra) ? File.ReadAllText(ArquivoDaBarra).Trim() : "";
            if (salva.Length == 7 && salva.StartsWith("#"))
                corDaBarra = ColorTranslator.FromHtml(salva);
        }
        catch { }
        // Forced so the DWM attributes are applied even though the color equals the field already
        // holding it; this also writes the color back to the file.
        PintarBarraDeTitulo(corDaBarra, forcar: true);
    }

    // Aceita os dois formatos possíveis (#RRGGBB ou rgba(...)) e retorna null caso não
    // dê pra ler, melhor não trocar do que travar num valor errado.
    private static Color? LerCorCss(string css)
    {
        try
        {
            css = (css ?? "").Trim();
            // Both the #RRGGBB and the short #RGB forms go to ColorTranslator; any other text
            // starting with '#' falls through to null.
            if (css.StartsWith("#") && (css.Length == 7 || css.Length == 4))
                return ColorTranslator.FromHtml(css);
            if (css.StartsWith("rgb"))
            {
                // Takes the text after '(' without the closing ')': "rgb(30, 41, 59)" splits into
                // three parts and yields that opaque color, while "rgba(0, 0, 0, 0)" has alpha 0
                // below 0.5 and returns null. Alpha is parsed with the invariant culture so "0.8"
                // reads the same under a comma-decimal locale; an alpha of 0.5 or more is dropped
                // and the color is used opaque. Bad numbers or parts over 255 throw and end in
                // null.
                var s = css.Substring(css.IndexOf('(') + 1).TrimEnd(')');
                var p = s.Split(',');
                if (p.Length > 3 && double.TryParse(p[3].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var alpha) && alpha < 0.5)
                    return null; // padrão do app (rgba transparente): deixa como está.
                return Color.FromArgb(int.Parse(p[0].Trim()), int.Parse(p[1].Trim()), int.Parse(p[2].Trim()));
            }
        }
        catch { }
        return null;
    }

    private void PintarBarraDeTitulo(Color c, bool forcar = false)
    {
        // Compares the full ARGB value, so the same color sent by every page load causes no
        // repaint unless forced.
        if (!forcar && c.ToArgb() == corDaBarra.ToArgb()) return;
        corDaBarra = c;
        BackColor = c;
        // Saved without alpha as the hex form OnHandleCreated reads back; a failed write is
        // ignored.
        try { File.WriteAllText(ArquivoDaBarra, ColorTranslator.ToHtml(Color.FromArgb(c.R, c.G, c.B))); } catch { }
        // Before the handle exists only the field, back color and file change; the DWM calls need
        // a window handle.
        if (!IsHandleCreated) return;
        try
        {
            // Perceived brightness with weights 0.299/0.587/0.114: (30, 41, 59) gives about 0.16
            // and counts as dark with white text, the default (244, 246, 251) gives about 0.96 and
            // counts as light.
            var escura = (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255.0 < 0.55;
            var build = Environment.OSVersion.Version.Build;

            int valorDark = escura ? 1 : 0;
            if (DwmSetWindowAttribute(Handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref valorDark, sizeof(int)) != 0)
                DwmSetWindowAttribute(Handle, DWMWA_USE_IMMERSIVE_DARK_MODE_OLD, ref valorDark, sizeof(int));

            // The caption, border and text color attributes are sent only from build 22000 on;
            // older builds get just the dark-mode switch.
            if (build >= 22000)
            {
                // DWM expects a COLORREF with red in the low byte: (30, 41, 59) becomes
                // 0x003B291E.
                int bgr = c.R | (c.G << 8) | (c.B << 16);
                int texto = escura ? 0x00FFFFFF : 0x00111111;
                DwmSetWindowAttribute(Handle, DWMWA_CAPTION_COLOR, ref bgr, sizeof(int));
                DwmSetWindowAttribute(Handle, DWMWA_BORDER_COLOR, ref bgr, sizeof(int));
                DwmSetWindowAttribute(Handle, DWMWA_TEXT_COLOR, ref texto, sizeof(int));
            }

            // SWP_FRAMECHANGED makes Windows repaint the non-client area so the new colors show at
            // once.
            SetWindowPos(Handle, IntPtr.Zero, 0, 0, 0, 0, SWP_FRAMECHANGED | SWP_NOMOVE | SWP_NOSIZE | SWP_NOZORDER);
        }
        catch (Exception ex) { Registro.Escrever($"barra de titulo: {ex.Message}"); }
    }

    /// <summary>
    /// DwmSetWindowAttribute returns an HRESULT, where 0 means success; that is what the dark-mode
    /// fallback above checks.
    /// </summary>
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int atributo, ref int valor, int tamanho);
    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr depoisDe, int x, int y, int largura, int altura, uint flags);

    // Roda em toda página: manda ao app a cor do topo (theme-color, ou o fundo da barra do
    // topo ou do body) para a barra de título acompanhar o painel.
    private const string ScriptCorDaBarra = @"(() => {
  const enviar = () => {
    const meta = document.querySelector('meta[name=""theme-color""]');
    let cor = meta && meta.content;
    if (!cor) {
      const topo = document.querySelector('header, nav') || document.body;
      cor = topo ? getComputedStyle(topo).backgroundColor : '';
    }
    if (cor && window.chrome && window.chrome.webview) window.chrome.webview.postMessage({ nb: 'barra', cor });
  };
  if (document.readyState === 'loading') document.addEventListener('DOMContentLoaded', enviar); else enviar();
})();";

    private void AtualizarRodape()
    {
        // The footer shows while the panel has not taken over, or while a notice is within its two
        // minutes; Visible is touched only when it has to change.
        bool deveAparecer = !painelAssumiu || DateTime.Now < avisoNoRodapeAte;
        if (rodape.Visible != deveAparecer) rodape.Visible = deveAparecer;
    }

    private void AvisarNoRodape(string texto)
    {
        status.Text = texto;
        avisoNoRodapeAte = DateTime.Now.AddMinutes(2);
        AtualizarRodape();
    }

    private void MontarBandeja()
    {
        // Runs after the constructor set the window icon, so the tray reuses it, or the generic
        // application icon when extraction failed.
        bandeja.Icon = Icon ?? SystemIcons.Application;
        bandeja.Text = "NorsaRix";
        bandeja.Visible = true;

        var menuBandeja = new ContextMenuStrip();
        menuBandeja.Items.Add("Abrir o NorsaRix", null, (_, _) => MostrarJanela());
        menuBandeja.Items.Add("Imprimir uma nota de teste", null, async (_, _) => await PrintTest());
        menuBandeja.Items.Add(new ToolStripSeparator());
        menuBandeja.Items.Add("Sair do NorsaRix", null, (_, _) => SairDeVerdade());
        bandeja.ContextMenuStrip = menuBandeja;

        bandeja.DoubleClick += (_, _) => MostrarJanela();
        bandeja.BalloonTipClicked += (_, _) => MostrarJanela();
    }

    /// <summary>
    /// Brings the window back from a hidden or minimized state into maximized or normal according
    /// to janelaMaximizada, which the Resize handler keeps current.
    /// </summary>
    public void MostrarJanela()
    {
        if (!Visible) Show();
        if (WindowState == FormWindowState.Minimized)
            WindowState = janelaMaximizada ? FormWindowState.Maximized : FormWindowState.Normal;
        Activate();
        BringToFront();
    }

    private void AoFechar(object? sender, FormClosingEventArgs e)
    {
        // Bounds are saved before deciding, so they are kept both when the window really closes
        // and when it only goes to the tray.
        GuardarJanela();
        // O Windows se desligando, o Gerenciador de Tarefas e a saída pelo próprio
        // app não são a atendente querendo fechar o app — esses fecham de verdade.
        if (saindoDeVerdade ||
            e.CloseReason == CloseReason.WindowsShutDown ||
            e.CloseReason == CloseReason.TaskManagerClosing ||
            e.CloseReason == CloseReason.ApplicationExitCall)
            return;

        // Any other close is cancelled and the window hidden; the balloon explaining the tray
        // appears once per run, for 6 seconds.
        e.Cancel = true;
        Hide();
        if (!avisouBandeja)
        {
            avisouBandeja = true;
            bandeja.ShowBalloonTip(6000, "O NorsaRix continua aberto",
                "Ele fica aqui ao lado do relógio, imprimindo os pedidos. Para sair de verdade, clique com o botão direito no ícone.", ToolTipIcon.Info);
        }
    }

    private void SairDeVerdade()
    {
        // Shows the window first so the question has a visible owner; the default button is No, so
        // Enter does not quit.
        MostrarJanela();
        var resposta = MessageBox.Show(this,
            "Sair do NorsaRix?\n\nOs pedidos param de ser impressos neste computador até você abrir o app de novo.",
            "NorsaRix", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
        if (resposta != DialogResult.Yes) return;
        // Set before Application.Exit so AoFechar lets the close through; the tray icon is hidden
        // so it does not linger after exit.
        saindoDeVerdade = true;
        Registro.Escrever("saiu pelo menu");
        bandeja.Visible = false;
        Application.Exit();
    }

    private static string ArquivoDaJanela => Path.Combine(Pastas.Raiz, "janela.txt");

    private void RestaurarJanela()
    {
        try
        {
            // The file holds "x;y;width;height;maximized", for example "100;80;1280;800;0"; no
            // file, or any parse error, opens maximized.
            if (!File.Exists(ArquivoDaJanela)) { WindowState = FormWindowState.Maximized; return; }
            var p = File.ReadAllText(ArquivoDaJanela).Split(';');
            var bounds = new Rectangle(int.Parse(p[0]), int.Parse(p[1]), int.Parse(p[2]), int.Parse(p[3]));
            // Saved bounds are applied only if they overlap some screen's working area and are not
            // smaller than MinimumSize; otherwise the window keeps its default centered size,
            // though the maximized flag is still read.
            if (Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(bounds)) &&
                bounds.Width >= MinimumSize.Width && bounds.Height >= MinimumSize.Height)
            {
                StartPosition = FormStartPosition.Manual;
                Bounds = bounds;
            }
            // A file without the fifth field counts as maximized.
            janelaMaximizada = p.Length < 5 || p[4] == "1";
            if (janelaMaximizada) WindowState = FormWindowState.Maximized;
        }
        catch { WindowState = FormWindowState.Maximized; }
    }

    private void GuardarJanela()
    {
        try
        {
            // When maximized or minimized, RestoreBounds gives the normal-state rectangle, so the
            // saved size is the one to return to; the maximized state travels in the last field.
            var b = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            File.WriteAllText(ArquivoDaJanela, $"{b.X};{b.Y};{b.Width};{b.Height};{(janelaMaximizada ? 1 : 0)}");
        }
        catch { }
    }

    private void MontarTelaObrigatoria()
    {
        telaObrigatoria.Dock = DockStyle.Fill;
        telaObrigatoria.BackColor = BrandBg;
        telaObrigatoria.Visible = false;

        var caixa = new TableLayoutPanel
        {
            ColumnCount = 1, RowCount = 3, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = BrandSurface, Padding = new Padding(32)
        };

        var titulo = new Label
        {
            Text = "Atualização obrigatória",
            AutoSize = true,
            ForeColor = BrandText,
            Font = new Font(Font.FontFamily, 18, FontStyle.Bold),
            Margin = new Padding(0, 0, 0, 12)
        };

        textoObrigatoria.AutoSize = true;
        // A width limit of 460 with height 0 makes the label wrap its text and grow downward as
        // needed.
        textoObrigatoria.MaximumSize = new Size(460, 0);
        textoObrigatoria.ForeColor = BrandMuted;
        textoObrigatoria.Font = new Font(Font.FontFamily, 11);
        textoObrigatoria.Margin = new Padding(0, 0, 0, 20);

        botaoObrigatoria.Text = "Atualizar agora";
        botaoObrigatoria.AutoSize = true;
        botaoObrigatoria.Height = 40;
        botaoObrigatoria.Padding = new Padding(16, 6, 16, 6);
        botaoObrigatoria.FlatStyle = FlatStyle.Flat;
        botaoObrigatoria.FlatAppearance.BorderSize = 0;
        botaoObrigatoria.BackColor = BrandAccent;
        botaoObrigatoria.ForeColor = Color.White;
        botaoObrigatoria.Font = new Font(Font.FontFamily, 11, FontStyle.Bold);
        botaoObrigatoria.Click += async (_, _) => await AplicarAtualizacao();

        caixa.Controls.Add(titulo, 0, 0);
        caixa.Controls.Add(textoObrigatoria, 0, 1);
        caixa.Controls.Add(botaoObrigatoria, 0, 2);

        telaObrigatoria.Controls.Add(caixa);
        // Both the screen's resize and the box's own size change recenter it, so it stays centered
        // when the text changes.
        telaObrigatoria.Resize += (_, _) => CentralizarCaixa(caixa);
        caixa.SizeChanged += (_, _) => CentralizarCaixa(caixa);
    }

    /// <summary>
    /// For an 800×600 client area and a 524×300 box the box goes to (138, 150); Math.Max keeps its
    /// corner on screen when the window is smaller than the box.
    /// </summary>
    private void CentralizarCaixa(Control caixa) =>
        caixa.Location = new Point(Math.Max(0, (telaObrigatoria.ClientSize.Width - caixa.Width) / 2),
            Math.Max(0, (telaObrigatoria.ClientSize.Height - caixa.Height) / 2));

    private Button MakeButton(string text, Action action)
    {
        var button = new Button { Text = text, AutoSize = true, Height = 32, BackColor = BrandSurface, ForeColor = BrandText };
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderColor = BrandAccent;
        button.FlatAppearance.BorderSize = 1;
        button.Click += (_, _) => action();
        return button;
    }

    private void AtenderPedidoDaPagina(CoreWebView2WebMessageReceivedEventArgs evento)
    {
        string json;
        // Reading the message as JSON is guarded; if it fails the message is dropped with no
        // reply.
        try { json = evento.WebMessageAsJson; }
        catch { return; }

        try
        {
            using var documento = JsonDocument.Parse(json);
            var pedido = documento.RootElement;
            // Only a JSON object with an "nb" field counts; a non-string "nb" makes GetString
            // throw, and the catch below drops the message.
            if (pedido.ValueKind != JsonValueKind.Object || !pedido.TryGetProperty("nb", out var tipoJson))
                return;

            var tipo = tipoJson.GetString() ?? "";
            // "tentar" and "barra" return before the takeover step, so they do not mark the panel
            // as having taken over and get no state reply.
            if (tipo == "tentar")
            {
                TentarReconectar();
                return;
            }

            if (tipo == "barra")
            {
                if (pedido.TryGetProperty("cor", out var corJson) && LerCorCss(corJson.GetString() ?? "") is Color cor)
                    PintarBarraDeTitulo(cor);
                return;
            }

            // Any other request, even an unknown type, counts as the panel taking over: the
            // startup wait stops and the settings bar and footer hide.
            if (!painelAssumiu)
            {
                painelAssumiu = true;
                esperaDoPainel.Stop();
                barraDeAjustes.Visible = false;
                AtualizarRodape();
            }

            switch (tipo)
            {
                case "impressoras":
                    LoadPrinterOptions();
                    break;
                case "impressora":
                    if (pedido.TryGetProperty("nome", out var nomeJson))
                    {
                        var nome = nomeJson.GetString() ?? "";
                        // An empty printer name is ignored, keeping the current choice.
                        if (nome.Length > 0)
                        {
                            selectedPrinter = nome;
                            SaveSelectedPrinter(selectedPrinter);
                            status.Text = $"Impressora: {selectedPrinter}";
                        }
                    }
                    break;
                case "inicioAutomatico":
                    if (pedido.TryGetProperty("ligado", out var ligadoJson))
                        DefinirInicioComWindows(ligadoJson.ValueKind == JsonValueKind.True);
                    break;
                case "zoom":
                    if (pedido.TryGetProperty("fator", out var fatorJson) && fatorJson.TryGetDouble(out var fator))
                    {
                        // A factor of 3 becomes 2, 0.3 becomes 0.5, and 0 or a negative value
                        // becomes 0; the zoom list is reloaded afterwards so the combo matches.
                        pageZoom = fator <= 0 ? 0 : Math.Min(Math.Max(fator, 0.5), 2);
                        SavePageZoom(pageZoom);
                        ApplyPageZoom();
                        LoadZoomOptions();
                    }
                    break;
                case "teste":
                    // Started without awaiting, so the reply below does not wait for the print.
                    _ = PrintTest();
                    break;
                case "recarregar":
                    webView.CoreWebView2?.Reload();
                    break;
                // Changes nothing; it exists only to get the state reply below.
                case "estado":
                    break;
                // Unknown types return without a reply, as do messages that threw above.
                default:
                    return;
            }
        }
        catch
        {
            return;
        }

        // Runs after every known request, so the page receives the current state after each change
        // it asked for.
        ResponderEstadoParaPagina();
    }
}
