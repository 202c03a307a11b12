// Stand-in de Microsoft.Web.WebView2.Core: navega com HttpClient (agente e cookies próprios);
// o lado da página é a entrada e a saída padrão do processo.
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Controle = Microsoft.Web.WebView2.WinForms.WebView2;

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2Environment
{
    /// <summary>
    /// Both folders are ignored and this stub always succeeds, whereas the real CreateAsync looks
    /// for the WebView2 runtime and fails when it is not installed.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string userDataFolder) =>
        Task.FromResult(new CoreWebView2Environment());
}

public class CoreWebView2
{
    private static CoreWebView2? atual;
    private static TextWriter? saida;
    private readonly Controle controle;
    private readonly HttpClient http;
    private readonly List<string> scripts = new();
    private int navegacoes;

    internal CoreWebView2(Controle controle)
    {
        this.controle = controle;
        http = new HttpClient(new HttpClientHandler { CookieContainer = CookieManager.Pote });
        atual = this;
        if (saida != null) return;
        saida = Console.Out;
        var entrada = Console.In;
        new Thread(() => Ler(entrada)) { IsBackground = true }.Start();
    }

    public CoreWebView2Settings Settings { get; } = new();
    public CoreWebView2CookieManager CookieManager { get; } = new();
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
    public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;

    public void Navigate(string uri)
    {
        var endereco = new Uri(uri);
        NaJanela(() => Navegar(endereco));
    }

    public void Reload()
    {
        if (controle.Source is Uri endereco) NaJanela(() => Navegar(endereco));
    }

    public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
    {
        // Scripts are only stored and counted; the stub never runs them, while WebView2 runs them
        // in each new document.
        scripts.Add(javaScript);
        return Task.FromResult("script" + scripts.Count);
    }

    public void PostWebMessageAsJson(string webMessageAsJson)
    {
        saida!.WriteLine(webMessageAsJson.Replace("\r", "").Replace("\n", ""));
        saida.Flush();
    }

    private void NaJanela(Action acao)
    {
        try { controle.BeginInvoke(acao); } catch (InvalidOperationException) { }
    }

    private void Navegar(Uri endereco)
    {
        var inicio = new CoreWebView2NavigationStartingEventArgs(endereco.ToString());
        NavigationStarting?.Invoke(this, inicio);
        if (inicio.Cancel) { controle.Mostrar(controle.Source, "cancelada"); return; }
        controle.Mostrar(endereco, "carregando");
        var esta = ++navegacoes;
        Task.Run(async () =>
        {
            var (final, ok, erro, texto) = await Buscar(endereco);
            NaJanela(() =>
            {
                if (esta != navegacoes) return;
                controle.Mostrar(final, texto);
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(ok, erro));
            });
        });
    }

    private async Task<(Uri, bool, CoreWebView2WebErrorStatus, string)> Buscar(Uri endereco)
    {
        try
        {
            using var pedido = new HttpRequestMessage(HttpMethod.Get, endereco);
            pedido.Headers.TryAddWithoutValidation("User-Agent", Settings.UserAgent);
            using var resposta = await http.SendAsync(pedido);
            var codigo = (int)resposta.StatusCode;
            var final = resposta.RequestMessage?.RequestUri ?? endereco;
            return codigo < 400
                ? (final, true, CoreWebView2WebErrorStatus.Unknown, $"carregada ({codigo})")
                : (final, false, CoreWebView2WebErrorStatus.Unknown, $"falhou: HTTP {codigo}");
        }
        catch (Exception e)
        {
            var status = Falha(e);
            return (endereco, false, status, "falhou: " + status);
        }
    }

    private static CoreWebView2WebErrorStatus Falha(Exception e) => e is TaskCanceledException ? CoreWebView2WebErrorStatus.Timeout : e.GetBaseException() switch
    {
        SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.NoData or SocketError.TryAgain }
            or WebException { Status: WebExceptionStatus.NameResolutionFailure } => CoreWebView2WebErrorStatus.HostNameNotResolved,
        SocketException { SocketErrorCode: SocketError.ConnectionRefused or SocketError.HostUnreachable or SocketError.NetworkUnreachable }
            or WebException { Status: WebExceptionStatus.ConnectFailure } => CoreWebView2WebErrorStatus.CannotConnect,
        SocketException { SocketErrorCode: SocketError.TimedOut }
            or WebException { Status: WebExceptionStatus.Timeout } => CoreWebView2WebErrorStatus.Timeout,
        SocketException or IOException or WebException { Status: WebExceptionStatus.ConnectionClosed or WebExceptionStatus.ReceiveFailure
            or WebExceptionStatus.SendFailure or WebExceptionStatus.KeepAliveFailure } => CoreWebView2WebErrorStatus.Disconnected,
        _ => CoreWebView2WebErrorStatus.Unknown
    };

    private static void Ler(TextReader entrada)
    {
        string? linha;
        while ((linha = entrada.ReadLine()) != null)
        {
            var c = atual!;
            var l = linha.Trim();
            if (l.StartsWith("{"))
                c.NaJanela(() => c.WebMessageReceived?.Invoke(c, new CoreWebView2WebMessageReceivedEventArgs(l)));
            else if (l.StartsWith("window.open "))
                c.NaJanela(() => c.NewWindowRequested?.Invoke(c, new CoreWebView2NewWindowRequestedEventArgs(l.Substring(12).Trim())));
            else if (l.StartsWith("location ") && Uri.TryCreate(l.Substring(9).Trim(), UriKind.Absolute, out var u))
                c.NaJanela(() => c.Navegar(u));
            else if (l == "browser-exited")
                c.NaJanela(() => c.ProcessFailed?.Invoke(c, new CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind.BrowserProcessExited)));
        }
    }
}

public class CoreWebView2Settings
{
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    /// <summary>
    /// A fixed agent string replaces the Edge user agent that WebView2 sends by default.
    /// </summary>
    public string UserAgent { get; set; } = "Mozilla/5.0 (stand-in WebView2)";
}

public class CoreWebView2CookieManager
{
    internal readonly CookieContainer Pote = new();

    /// <summary>
    /// A null or empty uri throws here, whereas WebView2 returns every cookie of the profile in
    /// that case.
    /// </summary>
    public Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri) =>
        Task.FromResult(Pote.GetCookies(new Uri(uri)).Cast<Cookie>().Select(c => new CoreWebView2Cookie(c)).ToList());

    public CoreWebView2Cookie CreateCookie(string name, string value, string domain, string path) =>
        new(new Cookie(name, value, path, domain));

    public void AddOrUpdateCookie(CoreWebView2Cookie cookie) => Pote.Add(cookie.Cookie);
}

public class CoreWebView2Cookie
{
    internal readonly Cookie Cookie;
    internal CoreWebView2Cookie(Cookie cookie) => Cookie = cookie;
    public string Name => Cookie.Name;
    public string Value => Cookie.Value;
    public bool IsSecure { get => Cookie.Secure; set => Cookie.Secure = value; }
    public bool IsHttpOnly { get => Cookie.HttpOnly; set => Cookie.HttpOnly = value; }
    public DateTime Expires { get => Cookie.Expires; set => Cookie.Expires = value; }
}

public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    internal CoreWebView2WebMessageReceivedEventArgs(string json) => WebMessageAsJson = json;
    public string WebMessageAsJson { get; }
}

public class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    internal CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;
    public string Uri { get; }
    public bool Cancel { get; set; }
}

public class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    internal CoreWebView2NavigationCompletedEventArgs(bool ok, CoreWebView2WebErrorStatus erro) { IsSuccess = ok; WebErrorStatus = erro; }
    public bool IsSuccess { get; }
    public CoreWebView2WebErrorStatus WebErrorStatus { get; }
}

public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    internal CoreWebView2NewWindowRequestedEventArgs(string uri) => Uri = uri;
    public string Uri { get; }
    /// <summary>
    /// Nothing here reads Handled, because the stub never opens a window; in WebView2, leaving it
    /// unset opens a new popup window.
    /// </summary>
    public bool Handled { get; set; }
}

public class CoreWebView2ProcessFailedEventArgs : EventArgs
{
    internal CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind kind) => ProcessFailedKind = kind;
    public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }
}

/// <summary>
/// Only some of the library's members are declared here.
/// </summary>
public enum CoreWebView2WebErrorStatus { Unknown = 0, ServerUnreachable = 6, Timeout = 7, ConnectionReset = 10, Disconnected = 11, CannotConnect = 12, HostNameNotResolved = 13 }

public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited }
