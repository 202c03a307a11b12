using System.Diagnostics;
using System.Security.Cryptography;

namespace RenvoNor;

/// <summary>
/// Atualização automática do próprio programa.
///
/// Princípio: o colaborador nunca mais precisa baixar o setup e rodar a mão.
/// Conferência rápida na abertura (o Nippy não pode demorar a abrir),
/// download em segundo plano até 20 min (cabo ou Wi-Fi fraco não cai),
/// e o instalador liga sozinho sem pedir confirmação.
///
/// Baixa o instalador NOVO, conferindo o sha256 antes de usar.
/// </summary>
internal static class Atualizador
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };
    private static readonly HttpClient Download = new() { Timeout = TimeSpan.FromMinutes(20) };

    public static string Pasta =>
        Path.Combine(Pastas.Raiz, "atualizacao");

    // Quando a instalação está só na pasta do usuário, o instalador roda SEM pedir
    // permissão de administrador.
    public static bool NaPastaDoUsuario =>
        (Application.ExecutablePath ?? "")
            .StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                StringComparison.OrdinalIgnoreCase);

    public static Task<string>? BaixandoEmSegundoPlano;

    public sealed record Versao(string Numero, string Link, string Sha, bool Obrigatoria);

    /// <summary>
    /// Conferência rápida: uma chamada, sem baixar nada.
    /// Devolve a versão nova se existir, ou null. Silencioso em qualquer falha,
    /// porque o Nippy não pode ficar pendurado na abertura por causa disto.
    /// </summary>
    public static async Task<Versao?> Conferir(string baseUrl, string versaoAtual,
        CancellationToken cancelar)
    {
        try
        {
            var corpo = System.Text.Json.JsonSerializer.Serialize(
                new { platform = "windows", current_version = versaoAtual });
            using var conteudo = new StringContent(corpo,
                System.Text.Encoding.UTF8, "application/json");
            using var resp = await Http.PostAsync(baseUrl + "/api/apps/check", conteudo, cancelar);
            var texto = await resp.Content.ReadAsStringAsync();

            // Válvula de teste: simula a resposta do painel, com um download que
            // aponta para um arquivo inexistente.
            var simular = Environment.GetEnvironmentVariable("SOLTARA_SIMULAR_ATUALIZACAO") ?? "";
            if (simular is "normal" or "obrigatoria")
            {
                texto = System.Text.Json.JsonSerializer.Serialize(new
                {
                    ok = true,
                    latest_version = "9.9.9",
                    update_available = true,
                    update_required = simular == "obrigatoria",
                    download_url = "/simulacao-inexistente.exe",
                    sha256 = "",
                });
            }

            using var doc = System.Text.Json.JsonDocument.Parse(texto);
            var raiz = doc.RootElement;
            if (!raiz.TryGetProperty("ok", out var ok) || !ok.GetBoolean()) return null;
            if (!raiz.TryGetProperty("update_available", out var disp) || !disp.GetBoolean()) return null;
            if (!raiz.TryGetProperty("download_url", out var dl)
                || string.IsNullOrWhiteSpace(dl.GetString())) return null;

            var link = dl.GetString()!;
            if (!link.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                link = baseUrl + link;

            // O link vem do painel, então não confia cego: só aceita o mesmo host
            // onde o painel mora.
            if (!Uri.TryCreate(link, UriKind.Absolute, out var uri)
                || (uri.Scheme != Uri.UriSchemeHttps
                    && !link.StartsWith(baseUrl, StringComparison.OrdinalIgnoreCase)))
                return null;
            if (!string.Equals(uri.Host, new Uri(baseUrl).Host,
                    StringComparison.OrdinalIgnoreCase)) return null;

            var sha = raiz.TryGetProperty("sha256", out var s) ? s.GetString() ?? "" : "";
            var obrigatoria = raiz.TryGetProperty("update_required", out var ur) && ur.GetBoolean();

            return new Versao(
                raiz.GetProperty("latest_version").GetString() ?? "",
                link, sha, obrigatoria);
        }
        catch (Exception ex)
        {
            if (!cancelar.IsCancellationRequested)
                Registro.Escrever("abertura: conferencia de versao falhou: " + ex.Message);
            return null;
        }
    }

    public static string ArquivoDa(Versao v) =>
        Path.Combine(Pasta, $"nippyai-setup-{v.Numero}.exe");

    public static async Task<bool> ArquivoConfere(string caminho, string sha)
    {
        try
        {
            if (!File.Exists(caminho) || new FileInfo(caminho).Length < 1_048_576) return false;
            if (string.IsNullOrWhiteSpace(sha)) return false;
            using var algoritmo = SHA256.Create();
            using var fs = File.OpenRead(caminho);
            var hash = BitConverter.ToString(await Task.Run(() => algoritmo.ComputeHash(fs))).Replace("-", "").ToLowerInvariant();
            return string.Equals(hash, sha.Trim().ToLowerInvariant(), StringComparison.Ordinal);
        }
        catch { return false; }
    }

    /// <summary>
    /// Baixa o instalador novo conferindo o sha256 depois. Devolve o caminho do arquivo, ou null.
    /// Baixa em ".part" e só renomeia quando termina, para nunca rodar arquivo pela metade.
    /// </summary>
    public static async Task<string?> Baixar(Versao v, Action<long, long>? progresso,
        CancellationToken cancelar)
    {
        Directory.CreateDirectory(Pasta);
        var destino = ArquivoDa(v);

        if (await ArquivoConfere(destino, v.Sha)) return destino;

        var parcial = destino + ".part";
        try
        {
            using (var resp = await Download.GetAsync(v.Link, HttpCompletionOption.ResponseHeadersRead, cancelar))
            {
                resp.EnsureSuccessStatusCode();
                var total = resp.Content.Headers.ContentLength ?? 0L;

                using var origem = await resp.Content.ReadAsStreamAsync();
                using var arquivo = new FileStream(parcial, FileMode.Create, FileAccess.Write, FileShare.None);

                var buffer = new byte[81920];
                long lidos = 0;
                var ultimoAviso = DateTime.MinValue;
                int n;
                while ((n = await origem.ReadAsync(buffer, 0, buffer.Length, cancelar)) > 0)
                {
                    await arquivo.WriteAsync(buffer, 0, n, cancelar);
                    lidos += n;
                    if (progresso is not null && (DateTime.Now - ultimoAviso).TotalMilliseconds > 200)
                    {
                        ultimoAviso = DateTime.Now;
                        progresso(lidos, total);
                    }
                }
                progresso?.Invoke(lidos, total);
            }

            if (!await ArquivoConfere(parcial, v.Sha))
            {
                try { File.Delete(parcial); } catch { }
                Registro.Escrever("abertura: arquivo baixado nao confere");
                return null;
            }

            if (File.Exists(destino)) File.Delete(destino);
            File.Move(parcial, destino);

            // Apaga instaladores antigos para não acumular lixo na pasta.
            foreach (var antigo in Directory.GetFiles(Pasta, "nippyai-setup-*.exe"))
            {
                if (!string.Equals(antigo, destino, StringComparison.OrdinalIgnoreCase))
                    try { File.Delete(antigo); } catch { }
            }
            return destino;
        }
        catch (Exception ex)
        {
            try { if (File.Exists(parcial)) File.Delete(parcial); } catch { }
            if (!cancelar.IsCancellationRequested)
                Registro.Escrever("abertura: download falhou: " + ex.Message);
            return null;
        }
    }

    // Quantas vezes o mesmo instalador já foi rodado.
    private static string ArquivoDeTentativas(string versao) =>
        Path.Combine(Pasta, "tentativas-" + versao + ".txt");

    public static int Tentativas(string versao)
    {
        try { return int.Parse(File.ReadAllText(ArquivoDeTentativas(versao)).Trim()); }
        catch { return 0; }
    }

    private static void Contar(string versao)
    {
        try
        {
            Directory.CreateDirectory(Pasta);
            File.WriteAllText(ArquivoDeTentativas(versao), (Tentativas(versao) + 1).ToString());
        }
        catch { }
    }

    /// <summary>
    /// Roda o instalador em silêncio e diz se ele realmente abriu.
    /// </summary>
    public static bool Instalar(string arquivo, string versao)
    {
        try
        {
            Contar(versao);
            Registro.Escrever("abertura: instalando " + versao
                + (NaPastaDoUsuario ? " (pasta do usuario)" : " (pede permissao)"));
            var p = new ProcessStartInfo(arquivo, "/S") { UseShellExecute = true };
            if (!NaPastaDoUsuario) p.Verb = "runas"; // pede admin só quando precisa
            Process.Start(p);
            return true;
        }
        catch (Exception ex)
        {
            Registro.Escrever("abertura: instalador nao abriu: " + ex.Message);
            return false;
        }
    }
}
