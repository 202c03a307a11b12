// Substitui o servidor do painel (staging) para o NorsaRix rodar nesta máquina; estado só na memória.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

string? Env(string nome) => Environment.GetEnvironmentVariable(nome);
string Aleatorio() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
string Txt(JsonObject o, string k) => o[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

var raiz = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../.."));
var cert = X509Certificate2.CreateFromPemFile(Path.Combine(raiz, "cert/painel.pem"), Path.Combine(raiz, "cert/painel.key"));
var exe = File.ReadAllBytes(Env("PAINEL_INSTALADOR") ?? Path.Combine(raiz, "../Instalador/bin/Debug/net48/Instalador.exe"));
var instalador = new byte[Math.Max(exe.Length, 1_200_000)];
exe.CopyTo(instalador, 0);
var shaInstalador = Convert.ToHexStringLower(SHA256.HashData(instalador));

var cfg = new JsonObject
{
    ["latest_version"] = Env("PAINEL_VERSAO") ?? "2.5.12",
    ["update_required"] = Env("PAINEL_OBRIGATORIA") == "1",
    ["sha256"] = "", ["download_url"] = "", ["master_url"] = "",
    ["poll_ms"] = 5000, ["terminal_ativo"] = false, ["terminal_url"] = "",
};
string C(string k) => cfg[k]?.ToString() ?? "";
bool Ligado(string k) => cfg[k]?.GetValueKind() == JsonValueKind.True;

// Conta: "" é a master; senão o slug da loja.
var sessoes = new Dictionary<string, string>();
var chaves = new Dictionary<string, Aparelho>();
var configs = new Dictionary<string, JsonObject>();
var pings = new Dictionary<string, object>();
var resultados = new List<object>();
var notas = new List<Nota>();

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.ConfigureKestrel(k =>
{
    k.Listen(IPAddress.Loopback, int.Parse(Env("PAINEL_PORTA") ?? "5443"), o => o.UseHttps(cert));
    if (Env("PAINEL_FORA") == "1") k.Listen(IPAddress.Loopback, 443, o => o.UseHttps(cert));
});
var app = builder.Build();
// Um pedido por vez: o estado fica simples.
var vez = new SemaphoreSlim(1);
app.Use(async (ctx, proximo) => { await vez.WaitAsync(); try { await proximo(); } finally { vez.Release(); } });

string? Conta(HttpRequest r)
{
    if (r.Headers.TryGetValue("X-NorsaRix-Aparelho", out var k))
        return chaves.TryGetValue(k.ToString(), out var a) && !a.Revogado ? a.Conta : null;
    return r.Cookies.TryGetValue("soltara_session", out var s) && sessoes.TryGetValue(s, out var c) ? c : null;
}
IResult? Barrar(HttpRequest r, string slug) => Conta(r) switch
{
    null => Results.Unauthorized(),
    var c when c != slug => Results.StatusCode(403),
    _ => null,
};
string Origem(HttpRequest r) => $"{r.Scheme}://{r.Host}";
IResult Pagina(string titulo, string corpo, string cabeca = "") => Results.Content(
    $"<!doctype html><html><head><meta charset=utf-8>{cabeca}<title>{titulo}</title></head><body>{corpo}</body></html>",
    "text/html; charset=utf-8");

app.MapPost("/api/apps/check", (JsonObject corpo) =>
{
    var enviada = Txt(corpo, "current_version") is { Length: > 0 } cv ? cv : Txt(corpo, "version");
    var nova = Version.Parse(C("latest_version")) > (Version.TryParse(enviada, out var v) ? v : new Version(0, 0));
    return Results.Json(new
    {
        ok = true, latest_version = C("latest_version"), update_available = nova,
        update_required = nova && Ligado("update_required"),
        download_url = C("download_url") is { Length: > 0 } d ? d : $"/download/instalador-{C("latest_version")}.exe",
        sha256 = C("sha256") is { Length: > 0 } s ? s : shaInstalador,
    });
});
app.MapGet("/api/apps/config", (HttpRequest r) =>
    Results.Json(new { ok = true, master_url = C("master_url") is { Length: > 0 } m ? m : Origem(r) + "/app" }));
app.MapPost("/api/device/config", (HttpRequest r, JsonObject corpo) =>
{
    corpo["em"] = DateTime.Now;
    configs[Txt(corpo, "device_id")] = corpo;
    return Results.Json(new
    {
        ok = true, poll_ms = cfg["poll_ms"], terminal_ativo = Ligado("terminal_ativo"),
        terminal_url = C("terminal_url") is { Length: > 0 } t ? t : Origem(r) + "/app/preview",
    });
});

app.MapGet("/login", (HttpContext ctx, string? loja, string? master) =>
{
    if (string.IsNullOrEmpty(loja) && master != "1")
        return Pagina("Entrar", "<a href='/login?loja=loja-teste'>Entrar na loja-teste</a><br><a href='/login?master=1'>Entrar como master</a>");
    var id = Aleatorio();
    sessoes[id] = master == "1" ? "" : loja!;
    ctx.Response.Cookies.Append("soltara_session", id, new CookieOptions { Path = "/", Secure = true, HttpOnly = true });
    return Results.Redirect(master == "1" ? "/admin/" : "/app/loja/" + Uri.EscapeDataString(loja!));
});
app.MapPost("/api/aparelho/registrar", (HttpRequest r, JsonObject corpo) =>
{
    if (!r.Cookies.TryGetValue("soltara_session", out var s) || !sessoes.TryGetValue(s, out var conta)) return Results.Unauthorized();
    var token = Aleatorio();
    chaves[token] = new Aparelho(token, conta, Txt(corpo, "device_id"), Txt(corpo, "platform"), Txt(corpo, "name"));
    return Results.Json(new { ok = true, token });
});
app.MapGet("/api/minhas-lojas", (HttpRequest r) => Conta(r) switch
{
    null => Results.Unauthorized(),
    "" => Results.Json(new { ok = true, is_master = true, lojas = Array.Empty<object>() }),
    var c => Results.Json(new { ok = true, is_master = false, lojas = new[] { new { slug = c } } }),
});

app.MapPost("/api/loja/{slug}/agent/ping", (HttpRequest r, string slug, JsonObject corpo) =>
{
    if (Barrar(r, slug) is { } negado) return negado;
    pings[slug + "/" + Txt(corpo, "device_id")] = new { loja = slug, em = DateTime.Now, corpo };
    return Results.Json(new { ok = true });
});
app.MapGet("/api/loja/{slug}/agent/print-jobs", (HttpRequest r, string slug, int? limit) =>
    Barrar(r, slug) ?? Results.Json(new
    {
        ok = true,
        jobs = notas.Where(n => n.Loja == slug && n.Pendente).Take(limit ?? 10)
            .Select(n => new { id = n.Id, content = n.Texto, printer = n.Impressora }),
    }));
app.MapPost("/api/loja/{slug}/agent/print-jobs/{id}/result", (HttpRequest r, string slug, long id, JsonObject corpo) =>
{
    if (Barrar(r, slug) is { } negado) return negado;
    var nota = notas.FirstOrDefault(n => n.Id == id && n.Loja == slug);
    if (nota == null) return Results.NotFound(new { ok = false });
    var deu = corpo["success"]?.GetValueKind() == JsonValueKind.True;
    nota.Pendente = !deu;
    nota.Erro = deu ? "" : Txt(corpo, "error");
    resultados.Add(new { id, loja = slug, success = deu, error = nota.Erro, em = DateTime.Now });
    return Results.Json(new { ok = true });
});
app.MapGet("/api/app/novidades", (HttpRequest r) =>
{
    var conta = Conta(r);
    if (conta == null) return Results.Unauthorized();
    var daConta = notas.Where(n => n.Loja == conta).ToList();
    var ultimo = daConta.LastOrDefault();
    return Results.Json(new
    {
        ok = true, pedidos_esperando = daConta.Count(n => n.Pendente), ultimo_pedido_id = ultimo?.Id ?? 0,
        ultimo = ultimo == null ? null : new { titulo = "Pedido #" + ultimo.Id, total = ultimo.Total },
    }, new JsonSerializerOptions(JsonSerializerDefaults.Web) { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull });
});

app.MapGet("/health", () => "ok");
app.MapGet("/generate_204", () => Results.NoContent());
app.MapGet("/app", () => Pagina("Painel", "<h1>Painel de teste</h1><a href='/login'>Entrar</a>"));
app.MapGet("/app/loja/{slug}", (string slug) => Pagina("Loja " + WebUtility.HtmlEncode(slug),
    $"<header><h1>Loja {WebUtility.HtmlEncode(slug)}</h1></header>",
    $"<meta name=\"theme-color\" content=\"#{Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(slug)))[..6]}\">"));
app.MapGet("/admin/{**resto}", (string? resto) => Pagina("Admin", "<h1>Administração</h1><p>/admin/" + WebUtility.HtmlEncode(resto) + "</p>"));
app.MapGet("/app/preview", () => Pagina("Mini terminal", "<h1>Mini terminal</h1>"));
app.MapGet("/download/instalador-{versao}.exe", (string versao) => Results.File(instalador, "application/octet-stream"));

// Para quem testa: cria notas, lê o que chegou, revoga chaves, muda a configuração.
app.MapPost("/teste/jobs", (JsonObject corpo) =>
{
    var id = corpo["id"]?.GetValue<long>() ?? 0;
    var nota = notas.FirstOrDefault(n => n.Id == id);
    if (nota == null) notas.Add(nota = new Nota { Id = notas.Count + 1 });
    nota.Loja = Txt(corpo, "loja");
    nota.Texto = Txt(corpo, "texto");
    nota.Impressora = Txt(corpo, "impressora");
    nota.Total = corpo["total"]?.GetValue<double>() ?? 0;
    nota.Pendente = true;
    nota.Erro = "";
    return Results.Json(new { id = nota.Id });
});
app.MapGet("/teste/estado", () => Results.Json(new
{
    config = cfg, pings = pings.Values, aparelhos = new { chaves = chaves.Values, configs }, resultados, jobs = notas,
}));
app.MapPost("/teste/revogar", (JsonObject corpo) =>
{
    var token = Txt(corpo, "token");
    var alvo = chaves.Values.Where(a => !a.Revogado && (token == "" || a.Token == token)).ToList();
    alvo.ForEach(a => a.Revogado = true);
    return Results.Json(new { revogados = alvo.Count });
});
app.MapPost("/teste/config", (JsonObject corpo) =>
{
    foreach (var (k, v) in corpo) if (cfg.ContainsKey(k)) cfg[k] = v?.DeepClone();
    return Results.Json(cfg);
});

app.Run();

record Aparelho(string Token, string Conta, string DeviceId, string Plataforma, string Nome)
{
    public bool Revogado { get; set; }
}
class Nota
{
    public long Id { get; init; }
    public string Loja { get; set; } = "";
    public string Texto { get; set; } = "";
    public string Impressora { get; set; } = "";
    public double Total { get; set; }
    public bool Pendente { get; set; }
    public string Erro { get; set; } = "";
}
