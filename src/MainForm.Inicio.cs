/*
 * Starts the embedded WebView2 panel, watches its navigations and failures, and keeps some
 * per-computer settings in files under Pastas.Raiz. Start must run first: it builds the browser,
 * hooks the handlers, loads the saved printer and zoom, navigates, and then starts the timers for
 * the queue, new-order checks, reconnection, the mini terminal and periodic update checks. Fields
 * such as semConexao, painelAssumiu, conferindoQueda, atualizando and zoomAutomatico are shared
 * between these methods and guard against overlapping work. Printer detection runs off the UI
 * thread with a time limit, and a keyword score can pick a receipt printer automatically.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace RenvoNor;

public partial class MainForm : Form
{
    // Devolve ao painel o que ele não consegue ler do próprio browser: o estado da
    // impressão, a lista de impressoras e a versão.
    private void ResponderEstadoParaPagina()
    {
        // Until Start has created the core there is nowhere to post to, so a request that arrives
        // too early gets no reply.
        if (webView.CoreWebView2 == null) return;
        try
        {
            // Starts a new printer scan without awaiting it, and only when the list is empty, no
            // load is running and more than 30 seconds have passed since ultimaListaPedida. If the
            // page asks every few seconds, at most one scan starts per 30-second window.
            if (impressorasDetectadas.Count == 0 && !loadingPrinters
                && (DateTime.Now - ultimaListaPedida).TotalSeconds > 30)
                _ = LoadPrinterOptions();
            // pageZoom is sent as 0 in automatic mode so the page can tell automatic from a fixed
            // choice, while pageZoomEfetivo is the factor actually applied, rounded to two
            // decimals. Printers with empty names are dropped. updateAvailable is null when no
            // newer version is known.
            var estado = new
            {
                type = "estado",
                version = CurrentVersion,
                computer = Environment.MachineName,
                printer = selectedPrinter,
                printers = impressorasDetectadas.Select(o => o.Name).Where(n => n.Length > 0).ToList(),
                startup = IniciaComWindows(),
                pageZoom = zoomAutomatico ? 0 : pageZoom,
                pageZoomEfetivo = Math.Round(webView.ZoomFactor, 2),
                updateAvailable = string.IsNullOrEmpty(updateVersao) ? null : updateVersao
            };
            // Any failure while building or posting the state is swallowed, and the page simply
            // receives nothing.
            webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(estado));
        }
        catch { }
    }

    /// <summary>
    /// Reports on only when the value NomeNoInicio exists under the per-user key ChaveDeInicio. A
    /// missing key or any registry error reads as off.
    /// </summary>
    private static bool IniciaComWindows()
    {
        try
        {
            using var chave = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(ChaveDeInicio);
            return chave?.GetValue(NomeNoInicio) != null;
        }
        catch { return false; }
    }

    private static void DefinirInicioComWindows(bool ligado)
    {
        try
        {
            // CreateSubKey creates the key if it is missing, so enabling works on a fresh profile.
            using var chave = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(ChaveDeInicio);
            if (chave == null) return;
            if (ligado)
            {
                // --bandeja: este processo abre direto na bandeja.
                var exe = Application.ExecutablePath ?? "";
                // The path is quoted so folders with spaces survive, and --bandeja matches the
                // check in Start that hides the window. If the executable path is empty, nothing
                // is written and enabling does nothing.
                if (!string.IsNullOrEmpty(exe))
                    chave.SetValue(NomeNoInicio, $"\"{exe}\" --bandeja");
            }
            else chave.DeleteValue(NomeNoInicio, false);
        }
        catch { }
    }

    /// <summary>
    /// The order matters. The core must exist before settings and handlers are touched, and the
    /// handlers and start-up script are registered before the first Navigate, so even the first
    /// page is covered. Printer, zoom and device key are loaded before navigating. Any exception
    /// stops the sequence at that point, so the later timers never start, and the message is shown
    /// in the status bar.
    /// </summary>
    private async Task Start()
    {
        try
        {
            Registro.Escrever("abriu versao " + CurrentVersion + " em " + Environment.MachineName);
            // Started with --bandeja, the value DefinirInicioComWindows writes, the form is hidden
            // and the app lives in the tray.
            if (Environment.GetCommandLineArgs().Contains("--bandeja"))
                Hide();
            // The WebView2 user data folder sits under Pastas.Raiz so that cookies and storage
            // persist between runs. It is created before CreateAsync uses it.
            var pasta = Path.Combine(Pastas.Raiz, "WebView2");
            Directory.CreateDirectory(pasta);
            var ambiente = await CoreWebView2Environment.CreateAsync(null, pasta);
            await webView.EnsureCoreWebView2Async(ambiente);
            var core = webView.CoreWebView2;

            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            // Tokens with the app version are appended to the user agent, so the server can tell
            // requests from this app apart from an ordinary browser.
            core.Settings.UserAgent = core.Settings.UserAgent + $" NorsaRixApp/{CurrentVersion} SoltaraApp/{CurrentVersion}";

            core.WebMessageReceived += (_, evento) => AtenderPedidoDaPagina(evento);
            await core.AddScriptToExecuteOnDocumentCreatedAsync(ScriptCorDaBarra);
            core.NavigationStarting += AoNavegar;
            core.NewWindowRequested += AoAbrirJanela;
            core.NavigationCompleted += AoTerminarNavegacao;
            core.ProcessFailed += AoFalharNavegador;

            // Mostra a barra de impressora assim que o painel aparece.
            esperaDoPainel.Interval = 8000;
            // Every 8 seconds this checks whether the page has reached an /admin/ or /app/loja/
            // path while online. The first time it has, the timer stops, the settings bar is shown
            // and printers are listed again. If painelAssumiu is already set, it stops without
            // showing anything. An unparsable Source leaves an empty path, which never matches, so
            // it simply tries again on the next tick.
            esperaDoPainel.Tick += (_, _) =>
            {
                if (painelAssumiu) { esperaDoPainel.Stop(); return; }
                var caminhoDaTela = "";
                try { caminhoDaTela = new Uri(webView.Source?.ToString() ?? "").AbsolutePath; } catch { }
                if (semConexao || (!caminhoDaTela.StartsWith("/admin/") && !caminhoDaTela.StartsWith("/app/loja/")))
                    return;
                esperaDoPainel.Stop();
                barraDeAjustes.Visible = true;
                _ = LoadPrinterOptions();
            };
            esperaDoPainel.Start();
            // The saved printer is loaded before the list is awaited, so selectedPrinter is set
            // before printer options are built.
            selectedPrinter = LoadSelectedPrinter();
            await LoadPrinterOptions();
            // pageZoom must be loaded before LoadZoomOptions picks the combo index from it and
            // before ApplyPageZoom applies it.
            pageZoom = LoadPageZoom();
            LoadZoomOptions();
            ApplyPageZoom();
            deviceId = LoadOrCreateDeviceId();
            chaveDoAparelho = Chave.Ler();
            GravarCookieDaChave();
            core.Navigate(masterUrl);
            _ = MigrarParaHiveAsync();

            filaTimer.Interval = 5000;
            // CicloDaFila runs every 5 seconds, an interval that SyncRemoteConfig may later
            // replace with the server's poll_ms.
            filaTimer.Tick += async (_, _) => await CicloDaFila();
            filaTimer.Start();

            avisosTimer.Interval = 15000;
            avisosTimer.Tick += async (_, _) => await ConferirPedidosNovos();
            avisosTimer.Start();

            // This timer is only configured here. ConfirmarQuedaDeRede starts it, and
            // TentarReconectar stops it.
            reconexaoTimer.Interval = 5000;
            reconexaoTimer.Tick += async (_, _) => await TentarReconectar();

            terminalTimer.Interval = 3000;
            // A one-shot timer: the first tick stops it and navigates to miniTerminalUrl.
            // SyncRemoteConfig starts it after accepting a terminal URL, so the switch happens 3
            // seconds later.
            terminalTimer.Tick += (_, _) =>
            {
                terminalTimer.Stop();
                Registro.Escrever("abrindo o mini terminal");
                webView.CoreWebView2?.Navigate(miniTerminalUrl);
            };

            // Remote config and the update check run once at start-up, before the 30-minute
            // periodic update check begins.
            await SyncRemoteConfig();
            await CheckUpdate();
            updateTimer.Interval = 30 * 60 * 1000;
            updateTimer.Tick += async (_, _) => await CheckUpdate();
            updateTimer.Start();
        }
        catch (Exception exception)
        {
            Registro.Escrever("falha ao abrir WebView2: " + exception);
            status.Text = "Falha ao abrir o painel: " + exception.Message;
        }
    }

    // Link comum de fora do app (Google Maps, WhatsApp, Waze):
    // em vez de abrir uma janelinha própria por cima do painel, entrega pra o Windows
    // abrir no navegador e no app certos.
    private static bool AbreFora(Uri u)
    {
        // Any scheme other than http, https, data or about is sent out. AbrirFora then opens only
        // mailto and tel among those; other schemes are cancelled and dropped. For example, a tel:
        // link opens the phone handler, while a file: link does nothing.
        if (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp && u.Scheme != "data" && u.Scheme != "about")
            return true;
        var host = u.Host.ToLowerInvariant();
        // These hosts are matched exactly, so a subdomain not listed here stays in the panel.
        if (host is "wa.me" or "api.whatsapp.com" or "web.whatsapp.com" or "waze.com" or "www.waze.com" or "maps.app.goo.gl")
            return true;
        // The host is matched by suffix and needs a path starting with /maps. A /maps page on a
        // google.com host goes out, while /search on the same host stays in.
        if (host.EndsWith("google.com") || host.EndsWith("google.com.br"))
            if (u.AbsolutePath.StartsWith("/maps"))
                return true;
        return false;
    }

    private static void AbrirFora(string url)
    {
        // Só links da web, de e-mail e de telefone vão para o Windows; arquivo local ou protocolo de programa, não.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme is not ("https" or "http" or "mailto" or "tel")) return;
        // UseShellExecute hands the URL to the default Windows handler. A failure is only logged.
        try { Process.Start(new ProcessStartInfo(url){ UseShellExecute = true }); }
        catch (Exception e) { Registro.Escrever("nao abriu link de fora: " + e.Message); }
    }

    private void AoNavegar(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // A URI that cannot be parsed is left to load inside the WebView. An external one cancels
        // the in-page navigation and goes to the shell instead.
        if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var u) && AbreFora(u)) { e.Cancel = true; AbrirFora(e.Uri); }
    }

    private void AoAbrirJanela(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        e.Handled = true; // nunca abre uma nova janela
        // Pop-up requests with unparsable URIs are dropped entirely, because Handled is already
        // set.
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var u)) return;
        // Pages on another host than BaseUrl, or external links, go to the shell. A same-host
        // pop-up replaces the current page instead of opening a window.
        if (AbreFora(u) || !string.Equals(u.Host, new Uri(BaseUrl).Host, StringComparison.OrdinalIgnoreCase)) { AbrirFora(e.Uri); return; }
        webView.CoreWebView2?.Navigate(e.Uri);
    }

    private void AoTerminarNavegacao(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // Só erros de rede contam como queda; os demais não.
        if (e.IsSuccess) { GarantirChaveDoAparelho(); return; }
        // While the offline screen is up or a check is already running, further failures are
        // ignored, so a burst of errors does not start parallel probes.
        if (semConexao || conferindoQueda) return;
        var falhou = e.WebErrorStatus is CoreWebView2WebErrorStatus.ConnectionReset
            or CoreWebView2WebErrorStatus.CannotConnect
            or CoreWebView2WebErrorStatus.Timeout or CoreWebView2WebErrorStatus.ServerUnreachable
            or CoreWebView2WebErrorStatus.Disconnected or CoreWebView2WebErrorStatus.HostNameNotResolved;
        if (!falhou) return;
        _ = ConfirmarQuedaDeRede(e.WebErrorStatus);
    }

    /// <summary>
    /// Decides whether the internet or only the panel is down by probing an external endpoint up to
    /// twice, 700 ms apart. With no answer, the offline screen is shown. With an answer after the
    /// panel took over, it reconnects the panel, stops the preview and restarts the reconnect
    /// countdown by calling Stop then Start. Otherwise the page is reloaded. The finally block
    /// always clears conferindoQueda.
    /// </summary>
    private async Task ConfirmarQuedaDeRede(CoreWebView2WebErrorStatus s)
    {
        conferindoQueda = true;
        try
        {
            var inicio = DateTime.UtcNow;
            HttpStatusCode? codigo = null;
            // Example: the first try throws, the loop waits 700 ms, and the second gets headers.
            // codigo is then set and medido includes that delay.
            for (var i = 0; i < 2; i++)
            {
                if (i > 0) await Task.Delay(700);
                try
                {
                    // Only the headers are awaited. Any HTTP status, not just a success, proves
                    // the network answers.
                    using var resposta = await externo.GetAsync("https://www.gstatic.cn/generate_204", HttpCompletionOption.ResponseHeadersRead);
                    codigo = resposta.StatusCode;
                    break; // a rede responde, só o painel é que não chega
                }
                catch (Exception e) { Registro.Escrever("falha de rede " + e.GetType().Name + ": " + e.Message); }
            }
            var medido = (int)(DateTime.UtcNow - inicio).TotalMilliseconds;
            Registro.Escrever("confirmou queda: " + (codigo?.ToString() ?? "sem resposta") + " em " + medido + "ms");
            // The WebView error is logged as its numeric enum value next to the probe result and
            // the time taken.
            Registro.Diagnostico("queda do painel", "webview=" + (int)s + " externo=" + (codigo?.ToString() ?? "falhou") + " " + medido + "ms (" + LojasEmTexto + ")");
            if (codigo == null) MostrarSemConexao();
            else if (painelAssumiu) { _ = ReconectarPainel(); PararPreview("queda"); reconexaoTimer.Stop(); reconexaoTimer.Start(); }
            else webView.CoreWebView2?.Reload();
        }
        finally { conferindoQueda = false; }
    }

    /// <summary>
    /// Runs on each reconnect tick. If the app is online but not on a panel page, it stops the
    /// timer and returns to BaseUrl. Otherwise it probes the external endpoint. A response stops
    /// this timer and hands off to a 1.2-second timer that runs VerificarVolta. A thrown probe only
    /// counts an attempt, and the timer keeps running.
    /// </summary>
    private async Task TentarReconectar()
    {
        try
        {
            // A plain substring test on Source, so these paths count wherever they appear in the
            // URL.
            var dentroDePainel = webView.CoreWebView2 != null
                && (webView.Source?.ToString().Contains("/app/preview") == true
                    || webView.Source?.ToString().Contains("/admin/") == true
                    || webView.Source?.ToString().Contains("/app/loja/") == true);
            if (!semConexao && !dentroDePainel)
            {
                reconexaoTimer.Stop();
                if (webView.CoreWebView2 != null)
                    webView.CoreWebView2.Navigate(BaseUrl);
                return;
            }
            // GetAsync throws only on transport failure. Any HTTP status, even an error, counts as
            // the network being back.
            using var resposta = await externo.GetAsync("https://www.gstatic.cn/generate_204");
            reconexaoTentativas++;
            reconexaoTimer.Stop();
            status.Text = "Rede voltou. Recarregando o painel...";
            Registro.Escrever("rede voltou; recarregando quando o Chrome não estiver usando a conexão");
            confirmacoesDeVolta = 0;
            // A new timer replaces the volta field each time, and confirmacoesDeVolta is zeroed
            // first for it.
            volta = new System.Windows.Forms.Timer { Interval = 1200 };
            volta.Tick += (_, _) => VerificarVolta();
            volta.Start();
        }
        catch { reconexaoTentativas++; }
    }

    private void AoFalharNavegador(object? sender, CoreWebView2ProcessFailedEventArgs e)
    {
        Registro.Escrever("navegador interno falhou: " + e.ProcessFailedKind);
        try
        {
            // If the browser process itself exited, the control cannot recover in place, so the
            // app asks Program to reopen it and exits with the tray icon hidden. Other failure
            // kinds only reload the page.
            if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
            {
                saindoDeVerdade = true;
                bandeja.Visible = false;
                Program.Reabrir();
                Application.Exit();
            }
            else
            {
                webView.CoreWebView2?.Reload();
            }
        }
        catch { }
    }

    private async Task SyncRemoteConfig()
    {
        // configSyncInFlight prevents overlapping syncs and is always cleared in finally.
        if (configSyncInFlight) return;
        configSyncInFlight = true;
        try
        {
            var payload = JsonSerializer.Serialize(new
            {
                device_id = deviceId,
                app = "windows",
                version = CurrentVersion,
                printer = selectedPrinter
            });
            using var content = new StringContent(payload, Encoding.UTF8, "application/json");
            using var response = await Http.PostAsync(BaseUrl + "/api/device/config", content);
            using var document = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync());
            var root = document.RootElement;
            // A missing ok property throws from GetProperty and ends up in the log, the same as a
            // false ok.
            if (!root.GetProperty("ok").GetBoolean()) return;
            // A missing poll_ms resets the queue to 5000 ms. Values under 1000 are ignored, so 500
            // leaves the current interval and 3000 sets 3 seconds.
            var poll = root.TryGetProperty("poll_ms", out var p) ? p.GetInt32() : 5000;
            if (poll >= 1000) filaTimer.Interval = poll;
            // A terminal URL is taken only when none is set yet, so it is accepted at most once
            // per run, and only if it passes MesmaOrigemSegura.
            if (root.TryGetProperty("terminal_ativo", out var t) && t.GetBoolean() && string.IsNullOrWhiteSpace(miniTerminalUrl))
            {
                var url = root.TryGetProperty("terminal_url", out var u) ? u.GetString() : "";
                if (!string.IsNullOrWhiteSpace(url) && MesmaOrigemSegura(url, out var seguro))
                {
                    miniTerminalUrl = seguro;
                    miniTerminalCriadoEm = DateTime.UtcNow;
                    terminalTimer.Start();
                }
            }
        }
        catch (Exception error)
        {
            Registro.Escrever("nao leu configuracao remota do painel: " + error.Message);
        }
        finally
        {
            configSyncInFlight = false;
        }
    }

    /// <summary>
    /// Accepts only an absolute https URL whose host equals BaseUrl's host, ignoring case. Port and
    /// path are not compared. On success, url holds the normalized Uri text; otherwise it is empty.
    /// </summary>
    private static bool MesmaOrigemSegura(string candidata, out string url)
    {
        url = "";
        if (string.IsNullOrWhiteSpace(candidata)) return false;
        if (!Uri.TryCreate(candidata, UriKind.Absolute, out var uri)) return false;
        if (!Uri.TryCreate(BaseUrl, UriKind.Absolute, out var appUri)) return false;
        if (uri.Scheme != Uri.UriSchemeHttps) return false;
        if (!string.Equals(uri.Host, appUri.Host, StringComparison.OrdinalIgnoreCase)) return false;
        url = uri.ToString();
        return true;
    }

    private async Task CheckUpdate()
    {
        try
        {
            var body = JsonSerializer.Serialize(new { platform = "windows", version = CurrentVersion });
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var response = await Http.PostAsync(BaseUrl + "/api/apps/check", content);
            var responseBody = await response.Content.ReadAsStringAsync();
            // Gancho de teste do fluxo de atualização, fora do caminho normal: se a variável
            // estiver ligada, inventa uma versão e ignora a resposta do site.
            var simulada = Environment.GetEnvironmentVariable("SOLTARA_SIMULAR_ATUALIZACAO") ?? "";
            if (simulada is "normal" or "obrigatoria")
                responseBody = JsonSerializer.Serialize(new {
                    ok = true, latest_version = "9.9.9", update_available = true,
                    update_required = simulada == "obrigatoria",
                    download_url = "/simulacao-inexistente.exe", sha256 = "" });
            using var json = JsonDocument.Parse(responseBody);
            var root = json.RootElement;
            // A false or missing ok, and any exception below, start reverAtualizacao and leave the
            // stored update fields untouched.
            if (!root.TryGetProperty("ok", out var ok) || !ok.GetBoolean()) { reverAtualizacao.Start(); return; }
            // GetProperty throws when latest_version is missing, which goes to the catch. A null
            // value falls back to the current version.
            var latest = root.GetProperty("latest_version").GetString() ?? CurrentVersion;
            var obrigatoria = root.TryGetProperty("update_required", out var r) && r.GetBoolean();
            // Stops when there is no update or a download is already running, so a periodic check
            // cannot restart an update that is in progress.
            if (!(root.TryGetProperty("update_available", out var available) && available.GetBoolean()) || atualizando) return;
            if (!root.TryGetProperty("download_url", out var url) || string.IsNullOrWhiteSpace(url.GetString())) return;
            var link = url.GetString()!;
            // A relative download path such as /x.exe becomes BaseUrl + "/x.exe". Anything
            // starting with http is kept as given.
            if (!link.StartsWith("http", StringComparison.OrdinalIgnoreCase)) link = BaseUrl + link;
            updateLink = link;
            updateVersao = latest;
            updateSha = root.TryGetProperty("sha256", out var sha) ? sha.GetString() ?? "" : "";

            if (obrigatoria)
            {
                // Não é sugestão: a janela inteira é a atualização.
                textoObrigatoria.Text = $"Esta é a versão {CurrentVersion}. A versão {latest} " +
                    "é necessária para o NorsaRix continuar funcionando neste computador.\n\n" +
                    "Os pedidos continuam sendo impressos enquanto você não atualiza. " +
                    $"{(Atualizador.NaPastaDoUsuario ? "" : "O Windows vai pedir permissão uma vez e ")}" +
                    "o NorsaRix reabre sozinho.";
                botaoObrigatoria.Enabled = true;
                botaoObrigatoria.Text = "Atualizar agora";
                faixaAtualizacao.Visible = false;
                telaObrigatoria.Visible = true;
                telaObrigatoria.BringToFront();
                MostrarJanela();
            }
            else
            {
                MostrarFaixaDeAtualizacao(latest);
            }
        }
        catch (Exception erro) { Registro.Escrever("checagem de atualizacao falhou: " + erro.Message); reverAtualizacao.Start(); }
    }

    // Chamada pelo botão da faixa e pelo da tela obrigatória.
    private async Task AplicarAtualizacao()
    {
        // atualizando blocks double clicks from either button. On success the app exits, so
        // nothing is reset. On failure, both buttons come back as retry, and the required screen
        // appends the status text with advice.
        if (atualizando || updateLink.Length == 0) return;
        atualizando = true;
        botaoAtualizar.Enabled = false;
        botaoObrigatoria.Enabled = false;
        botaoObrigatoria.Text = "Baixando…";
        botaoAtualizar.Text = "Baixando…";
        if (!await BaixarEAplicarUpdate(updateLink, updateVersao, updateSha))
        {
            atualizando = false;
            botaoAtualizar.Enabled = true;
            botaoObrigatoria.Enabled = true;
            botaoAtualizar.Text = "Tentar de novo";
            botaoObrigatoria.Text = "Tentar de novo";
            if (telaObrigatoria.Visible)
                textoObrigatoria.Text = status.Text + "\n\nConfira a internet e tente de novo.";
        }
    }

    // Baixa o instalador, confere o SHA-256 que o servidor anunciou, instala em silêncio e fecha o app.
    private async Task<bool> BaixarEAplicarUpdate(string link, string versao, string sha256Esperado)
    {
        try
        {
            // The download is refused outright without an expected hash, so an unverified
            // installer is never run.
            if (string.IsNullOrWhiteSpace(sha256Esperado))
                throw new Exception("o servidor não informou o SHA-256 do instalador");
            AvisarNoRodape($"Baixando atualização {versao}…");
            Registro.Escrever("baixando atualizacao " + versao);
            // A Guid in the temp file name keeps repeated attempts from colliding with an earlier
            // file.
            var instalador = Path.Combine(Path.GetTempPath(), $"norsarix-setup-{versao}-{Guid.NewGuid():N}.exe");
            // A separate client with a 15-minute timeout streams the body straight to disk instead
            // of buffering it in memory.
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(15) })
            using (var resp = await http.GetAsync(link, HttpCompletionOption.ResponseHeadersRead))
            {
                resp.EnsureSuccessStatusCode();
                using var fs = new FileStream(instalador, FileMode.Create, FileAccess.Write, FileShare.None);
                await resp.Content.CopyToAsync(fs);
            }
            // Anything under 1,048,576 bytes (1 MiB) is treated as a broken download. For example,
            // a 900 KB file throws here.
            if (new FileInfo(instalador).Length < 1_048_576) throw new Exception("arquivo incompleto");
            if (!string.IsNullOrWhiteSpace(sha256Esperado))
            {
                status.Text = "Conferindo o arquivo…";
                string calculado;
                using (var sha = System.Security.Cryptography.SHA256.Create())
                {
                    using var fs = File.OpenRead(instalador);
                    // The hash is turned into lowercase hex without dashes and compared ordinally
                    // with the trimmed, lowercased expected value. A mismatch deletes the file
                    // before throwing.
                    calculado = BitConverter.ToString(await Task.Run(() => sha.ComputeHash(fs))).Replace("-", "").ToLowerInvariant();
                }
                if (!string.Equals(calculado, sha256Esperado.Trim().ToLowerInvariant(), StringComparison.Ordinal))
                {
                    try { File.Delete(instalador); } catch { }
                    throw new Exception("o arquivo baixado não confere");
                }
            }
            // Só chegamos aqui com o instalador inteiro e conferido.
            var silencioso = new ProcessStartInfo(instalador, "/S") { UseShellExecute = true };
            // The runas verb requests elevation and needs UseShellExecute. /S is passed to the
            // installer as its only argument.
            if (!Atualizador.NaPastaDoUsuario) silencioso.Verb = "runas";
            Process.Start(silencioso);
            status.Text = "Atualizando… o NorsaRix vai reabrir sozinho.";
            saindoDeVerdade = true;
            bandeja.Visible = false;
            Application.Exit();
            return true;
        }
        catch (Exception erro)
        {
            Registro.Escrever("atualizacao falhou: " + erro.Message);
            // A Win32Exception with code 1223 comes from Process.Start when the elevation prompt
            // is declined, so it gets its own message.
            AvisarNoRodape(erro is System.ComponentModel.Win32Exception { NativeErrorCode: 1223 }
                ? "Atualização cancelada: é preciso permitir no aviso do Windows."
                : "Falha ao atualizar: " + erro.Message);
            return false;
        }
    }

    /// <summary>
    /// Always returns the path under Pastas.Raiz. On first use it copies a default file shipped
    /// next to the executable, if one exists. Copy errors are ignored, so callers still check
    /// whether the file exists.
    /// </summary>
    private static string ArquivoDeConfig(string nome)
    {
        var caminho = Path.Combine(Pastas.Raiz, nome);
        try
        {
            var padrao = Path.Combine(AppContext.BaseDirectory, nome);
            if (!File.Exists(caminho) && File.Exists(padrao)) File.Copy(padrao, caminho);
        }
        catch { }
        return caminho;
    }

    private string ZoomConfigPath() => ArquivoDeConfig("page-zoom.txt");

    // Padrão automático pelo tamanho real do painel na janela: abaixo de 1366x720
    // lógicos o zoom diminui, até no mínimo 75%.
    private double ZoomPeloTamanho()
    {
        // Scale comes from DpiX/96, so at 144 DPI a 1920x1080 client is 1280x720 logical. The
        // smaller ratio to 1366x720 is 0.937, and 0.937*20 rounds to 19, giving 0.95. Below 200
        // logical pixels in either direction, for example when minimized, it returns 1.
        using var tela = CreateGraphics();
        var escala = tela.DpiX / 96.0;
        if (escala <= 0) escala = 1;
        var larguraLogica = webView.ClientSize.Width / escala;
        var alturaLogica = webView.ClientSize.Height / escala;
        if (larguraLogica < 200 || alturaLogica < 200) return 1;
        var ajuste = Math.Min(1, Math.Min(larguraLogica / 1366, alturaLogica / 720));
        return Math.Round(Math.Max(0.75, ajuste) * 20) / 20;
    }

    private double LoadPageZoom()
    {
        try
        {
            // A missing, unparsable or non-positive value means automatic and returns 1. Otherwise
            // the saved value is clamped to 0.75..1.5, so "2" loads as 1.5. Invariant culture
            // matches how SavePageZoom writes it.
            if (double.TryParse(File.Exists(ZoomConfigPath()) ? File.ReadAllText(ZoomConfigPath()).Trim() : "",
                    System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var saved) && saved > 0)
            {
                zoomAutomatico = false;
                return Math.Min(Math.Max(saved, 0.75), 1.5);
            }
        }
        catch { }
        zoomAutomatico = true;
        return 1;
    }

    private void SavePageZoom(double value)
    {
        // Zero or a negative value means automatic. The file is deleted, so the next LoadPageZoom
        // also comes back automatic.
        if (value <= 0) { zoomAutomatico = true; try { File.Delete(ZoomConfigPath()); } catch { } return; }
        zoomAutomatico = false;
        try { File.WriteAllText(ZoomConfigPath(), value.ToString(System.Globalization.CultureInfo.InvariantCulture), Encoding.UTF8); } catch { }
    }

    private void LoadZoomOptions()
    {
        // loadingZoom is raised for the whole fill and always cleared in finally, even if filling
        // fails.
        loadingZoom = true;
        try
        {
            var opcoes = new[]
            {
                new ZoomOption { Label = "Automático", Factor = 0 },
                new ZoomOption { Label = "75%", Factor = 0.75 },
                new ZoomOption { Label = "80%", Factor = 0.8 },
                new ZoomOption { Label = "90%", Factor = 0.9 },
                new ZoomOption { Label = "100%", Factor = 1 },
                new ZoomOption { Label = "110%", Factor = 1.1 },
                new ZoomOption { Label = "125%", Factor = 1.25 },
                new ZoomOption { Label = "150%", Factor = 1.5 }
            };
            zoomSelect.Items.Clear();
            foreach (var opcao in opcoes) zoomSelect.Items.Add(opcao);
            // The current zoom is matched to an option within 0.001. A saved value that is not in
            // the list, such as 0.85, selects Automatic in the combo even though zoomAutomatico
            // stays false.
            var indice = zoomAutomatico ? 0 : Array.FindIndex(opcoes, item => Math.Abs(item.Factor - pageZoom) < 0.001);
            zoomSelect.SelectedIndex = indice >= 0 ? indice : 0;
        }
        finally { loadingZoom = false; }
    }

    private void ApplyPageZoom()
    {
        // ZoomFactor is written only when it differs from the target by more than 0.001, and it is
        // clamped to 0.75..1.5 like the saved values.
        var alvo = zoomAutomatico ? ZoomPeloTamanho() : pageZoom;
        try
        {
            // No automático, a janela segue o tamanho na tela; fora dele, respeita a escolha.
            if (Math.Abs(webView.ZoomFactor - alvo) > 0.001)
                webView.ZoomFactor = Math.Min(Math.Max(alvo, 0.75), 1.5);
        }
        catch { }
    }

    private string PrinterConfigPath() => ArquivoDeConfig("printer-selected.txt");

    private string LoadSelectedPrinter()
    {
        // An empty string means no printer is chosen. EscolherImpressoraSozinho relies on this to
        // decide whether it may pick one.
        try { return File.Exists(PrinterConfigPath()) ? File.ReadAllText(PrinterConfigPath()).Trim() : ""; }
        catch { return ""; }
    }

    private void SaveSelectedPrinter(string value)
    {
        // Null is saved as an empty file, which later reads as no choice.
        try { File.WriteAllText(PrinterConfigPath(), value ?? "", Encoding.UTF8); }
        catch { }
        Registro.Escrever("impressora escolhida: " + value);
    }

    // Nunca deixa a janela inteira esperando a fila do Windows para montar esta lista.
    // Se a fila responde devagar, devolve null e a janela segue aberta.
    private async Task<List<PrinterOption>?> DetectarSemTravar(int limiteMs = 8000)
    {
        // Se a varredura anterior ainda emperrou no spooler, não começa outra — devolve null.
        if (varreduraEmAndamento != null && !varreduraEmAndamento.IsCompleted)
            return null;
        // The scan runs on the thread pool and is remembered, so the next call can see that it is
        // still stuck and return null instead of starting another.
        var tarefa = Task.Run(DetectPrinters);
        varreduraEmAndamento = tarefa;
        // On timeout the scan keeps running in the background and null is returned. The log uses
        // whole seconds, so 8000 ms shows as 8 and 2500 ms would show as 2.
        var chegou = await Task.WhenAny(tarefa, Task.Delay(limiteMs));
        if (chegou != tarefa)
        {
            Registro.Escrever("lista de impressoras passou de " + (limiteMs / 1000) + " s (spooler do Windows lento) - a janela seguiu");
            return null;
        }
        try { return await tarefa; }
        catch (Exception e) { Registro.Escrever("lista de impressoras: " + e.Message); return null; }
    }

    // Devolve `seDemorar` se a consulta ao sistema passar do limite: uma fila/rede penduradas
    // não podem segurar a leitura da página nem o programa inteiro.
    private static async Task<T> ComLimite<T>(Func<T> trabalho, int limiteMs, T seDemorar)
    {
        // The same race against a delay, but generic: on timeout or exception the fallback is
        // returned, and the work is not cancelled.
        var tarefa = Task.Run(trabalho);
        if (await Task.WhenAny(tarefa, Task.Delay(limiteMs)) != tarefa) return seDemorar;
        try { return await tarefa; } catch { return seDemorar; }
    }

    // A lista vem da API nativa do Windows — a mesma do Gerenciador de Impressoras.
    private List<PrinterOption> DetectPrinters() =>
        ImpressoraWindows.Listar().Select(i => new PrinterOption
        {
            Name = i.Nome, IsDefault = i.Padrao, Driver = i.Driver, Port = i.Porta
        }).ToList();

    // Pontua quão provável é uma impressora ser a térmica de cupom. Bobina termal só
    // imprime largura de 80mm ou 58mm: driver sabidamente de cupom ganha muitos pontos;
    // PDF/fax/anydesk é descartado na hora (nunca escolhe).
    private static int PontosDeImpressoraDeCupom(PrinterOption p)
    {
        // Name and driver are lowercased and searched by substring. Any excluded word returns -1.
        // Otherwise each keyword found adds 10, so "pos" also counts inside longer words. Example:
        // "POS-80 Thermal" with driver "Generic / Text Only" matches pos, thermal and generic /
        // text for 30 points.
        var texto = (p.Name + " " + p.Driver).ToLowerInvariant();
        if (new[] { "pdf", "xps", "fax", "onenote", "send to", "enviar para", "anydesk", "teamviewer", "microsoft print" }
            .Any(n => texto.Contains(n))) return -1;
        var pontos = new[]
        {
            "pos", "80mm", "80 mm", "58mm", "58 mm", "tm-", "tm t", "bematech", "elgin", "daruma",
            "termic", "térmic", "thermal", "receipt", "cupom", "sweda", "tanca", "knup", "mp-4200",
            "mp-2800", "i9", "jetway", "epson tm", "generic / text", "generic text",
            // Impressoras de cupom de loja chinesas comuns:
            "gprinter", "xprinter", "rongta", "zjiang", "zj-"
        }.Count(c => texto.Contains(c)) * 10;
        // A port starting with USB adds 3, so the example above on USB001 scores 33.
        if (p.Port.ToUpperInvariant().StartsWith("USB")) pontos += 3;
        return pontos;
    }

    // Escolhe sozinha a impressora de cupom térmico, para o lojista não precisar
    // escolher. Respeita a escolha manual: se já houver uma impressora salva, não mexe.
    private bool EscolherImpressoraSozinho(List<PrinterOption> opcoes)
    {
        // Any saved, non-empty printer means a manual choice exists, so nothing is changed.
        if (LoadSelectedPrinter().Length > 0) return false;
        // A candidate needs at least one keyword, because a score of 10 cannot come from the USB
        // bonus alone. For example, scores of 33 and 23 pick the first, while two printers at 20
        // pick neither.
        var candidatos = opcoes.Select(o => (o, pontos: PontosDeImpressoraDeCupom(o)))
            .Where(c => c.pontos >= 10).OrderByDescending(c => c.pontos).ToList();
        if (candidatos.Count == 0) return false;
        if (candidatos.Count > 1 && candidatos[0].pontos == candidatos[1].pontos) return false; // empate: deixa o lojista escolher
        selectedPrinter = candidatos[0].o.Name;
        SaveSelectedPrinter(selectedPrinter);
        return true;
    }

}
