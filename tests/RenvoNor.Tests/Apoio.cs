using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Timer = System.Windows.Forms.Timer;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenvoNor.Tests;

/// <summary>
/// O ambiente dos testes: pasta de dados, impressoras, porta COM e registro temporários (stubs/spooler/exemplo.sh),
/// o painel de teste em NORSARIX_TESTE_URL, o lado da página do WebView2 substituto e uma thread de tela
/// onde cada teste roda, como o Program roda a janela.
/// </summary>
public abstract class Teste
{
    protected static readonly string BaseUrl, Impressoras, Portas, RegistroDoInstalador;
    protected static readonly Pagina DaPagina = new();
    protected static readonly StringWriter ParaPagina = new();
    private static readonly HttpClient painel = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
    private static Control tela = null!;
    private static readonly string raiz;

    static Teste()
    {
        var tmp = Path.Combine(Path.GetTempPath(), "norsarix-testes-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(tmp, "dados"));
        Environment.SetEnvironmentVariable("INSTALADOR_REGISTRO", RegistroDoInstalador = Path.Combine(tmp, "instalador.txt"));
        raiz = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(raiz, "stubs"))) raiz = Path.GetDirectoryName(raiz)!;
        var exemplo = Process.Start(new ProcessStartInfo("bash", $"\"{raiz}/stubs/spooler/exemplo.sh\" \"{tmp}\"")
            { RedirectStandardOutput = true, UseShellExecute = false })!;
        foreach (var linha in exemplo.StandardOutput.ReadToEnd().Split('\n').Where(l => l.StartsWith("export ")))
        {
            var par = linha.Substring(7).Split(new[] { '=' }, 2);
            Environment.SetEnvironmentVariable(par[0], par[1].Trim('\''));
        }
        Impressoras = Environment.GetEnvironmentVariable("IMPRESSORAS_DIR")!;
        Portas = Environment.GetEnvironmentVariable("PORTAS_COM_DIR")!;
        if (Environment.GetEnvironmentVariable("NORSARIX_TESTE_URL") == null)
            Environment.SetEnvironmentVariable("NORSARIX_TESTE_URL", "https://staging.painel.test:5443");
        BaseUrl = EnderecoDoPainel();
        Console.SetIn(DaPagina);
        Console.SetOut(TextWriter.Synchronized(ParaPagina));

        // A thread da tela não toca nos campos estáticos daqui: o construtor estático ainda está rodando.
        var pronta = new ManualResetEventSlim();
        Control criada = null!;
        var thread = new Thread(() =>
        {
            ApplicationConfiguration.Initialize();
            criada = new Control();
            criada.CreateControl();
            pronta.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        pronta.Wait();
        tela = criada;
    }

    // O Mono inicia a MainForm ao compilar o método que a lê; os caminhos estáticos dela (a cor da barra)
    // só podem ser fixados depois de XDG_DATA_HOME apontar para a pasta dos testes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static string EnderecoDoPainel() => MainForm.BaseUrl;

    // Cada teste começa com a pasta de dados vazia e o painel na configuração de fábrica.
    protected Teste()
    {
        foreach (var arquivo in Directory.GetFiles(Pastas.Raiz, "*", SearchOption.AllDirectories)) File.Delete(arquivo);
        Task.Run(() => Api("/teste/config", new
        {
            latest_version = "2.5.12", update_required = false, sha256 = "", download_url = "", master_url = "",
            poll_ms = 5000, terminal_ativo = false, terminal_url = ""
        })).Wait();
    }

    /// <summary>Roda o corpo na thread da tela e espera ele terminar.</summary>
    protected static Task NaTela(Func<Task> corpo)
    {
        var fim = new TaskCompletionSource<bool>();
        tela.BeginInvoke(new Action(async () =>
        {
            try { await corpo(); fim.SetResult(true); }
            catch (Exception e) { fim.SetException(e); }
        }));
        return fim.Task;
    }

    protected static async Task Ate(Func<bool> condicao, int segundos = 20)
    {
        var limite = DateTime.Now.AddSeconds(segundos);
        while (!condicao())
        {
            if (DateTime.Now > limite) throw new TimeoutException("a condição não chegou em " + segundos + " s");
            await Task.Delay(100);
        }
    }

    /// <summary>A janela como o Program a abre; espera o Start terminar e, com parar, para os timers da fila e dos avisos.</summary>
    protected static async Task<MainForm> Abrir(bool parar = true)
    {
        var janela = new MainForm();
        janela.Show();
        await Ate(() => Campo<Timer>(janela, "updateTimer").Enabled, 40);
        if (parar)
        {
            Campo<Timer>(janela, "filaTimer").Stop();
            Campo<Timer>(janela, "avisosTimer").Stop();
        }
        return janela;
    }

    protected static void Fechar(MainForm janela)
    {
        foreach (var campo in typeof(MainForm).GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Where(c => c.FieldType == typeof(Timer)))
            (campo.GetValue(janela) as Timer)?.Stop();
        Por(janela, "saindoDeVerdade", true);
        Campo<NotifyIcon>(janela, "bandeja").Visible = false;
        janela.Close();
    }

    protected static T Campo<T>(object dono, string nome) =>
        (T)typeof(MainForm).GetField(nome, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(dono)!;

    protected static void Por(object dono, string nome, object? valor) =>
        typeof(MainForm).GetField(nome, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(dono, valor);

    /// <summary>Chama um método privado da janela (ou estático, com dono null) e espera a Task dele.</summary>
    protected static async Task<object?> Chamar(object? dono, string nome, params object?[] argumentos)
    {
        var resultado = typeof(MainForm).GetMethod(nome, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic)!
            .Invoke(dono, argumentos);
        if (resultado is not Task tarefa) return resultado;
        await tarefa;
        return tarefa.GetType().IsGenericType ? tarefa.GetType().GetProperty("Result")!.GetValue(tarefa) : null;
    }

    /// <summary>A internet de volta: um segundo painel de teste, que também responde à conferência de fora (www.gstatic.cn:443).</summary>
    protected static async Task<Process> InternetDeVolta()
    {
        var fora = Process.Start(new ProcessStartInfo("bash",
            $"-c 'PAINEL_PORTA=5446 PAINEL_FORA=1 exec dotnet \"{raiz}/stubs/Painel/bin/Debug/net10.0/Painel.dll\" >/dev/null 2>&1'") { UseShellExecute = false })!;
        for (var i = 0; ; i++)
        {
            try { using var resposta = await painel.GetAsync("https://www.gstatic.cn/generate_204"); return fora; }
            catch when (i < 150) { await Task.Delay(200); }
        }
    }

    protected static string Endereco(MainForm janela) => Campo<Microsoft.Web.WebView2.WinForms.WebView2>(janela, "webView").Source?.ToString() ?? "";

    protected static string Log()
    {
        var arquivo = Path.Combine(Pastas.Raiz, "registro.log");
        return File.Exists(arquivo) ? File.ReadAllText(arquivo) : "";
    }

    protected static string[] Documentos(string impressora) =>
        Directory.GetFiles(Path.Combine(Impressoras, impressora), "documento-*.prn");

    protected static string Texto(string arquivo) => Encoding.GetEncoding(850).GetString(File.ReadAllBytes(arquivo));

    protected static async Task<JsonElement> Api(string caminho, object? corpo = null, string cookie = "")
    {
        using var pedido = new HttpRequestMessage(corpo == null ? HttpMethod.Get : HttpMethod.Post, BaseUrl + caminho);
        if (corpo != null) pedido.Content = new StringContent(JsonSerializer.Serialize(corpo), Encoding.UTF8, "application/json");
        if (cookie.Length > 0) pedido.Headers.Add("Cookie", cookie);
        using var resposta = await painel.SendAsync(pedido);
        var texto = await resposta.Content.ReadAsStringAsync();
        if (resposta.Headers.TryGetValues("Set-Cookie", out var cookies)) texto = JsonSerializer.Serialize(new { cookie = cookies.First().Split(';')[0] });
        return texto.Length == 0 ? default : JsonDocument.Parse(texto).RootElement;
    }

    /// <summary>Uma loja nova no painel, com este aparelho já registrado nela (a chave fica como o programa a guarda).</summary>
    protected static async Task<string> LojaComChave()
    {
        var loja = "loja-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        var sessao = (await Api("/login?loja=" + loja)).GetProperty("cookie").GetString()!;
        Chave.Gravar((await Api("/api/aparelho/registrar", new { device_id = "teste" }, sessao)).GetProperty("token").GetString()!);
        return loja;
    }

    protected static async Task<long> NovaNota(string loja, string texto, string impressora = "") =>
        (await Api("/teste/jobs", new { loja, texto, impressora })).GetProperty("id").GetInt64();

    protected static async Task<JsonElement> Nota(long id) =>
        (await Api("/teste/estado")).GetProperty("jobs").EnumerateArray().First(j => j.GetProperty("id").GetInt64() == id);

    /// <summary>O lado da página: cada linha mandada chega ao WebView2 substituto como a entrada padrão.</summary>
    public sealed class Pagina : TextReader
    {
        private readonly BlockingCollection<string> linhas = new();
        public void Mandar(string linha) => linhas.Add(linha);
        public override string ReadLine() => linhas.Take();
    }
}
