/*
 * Handles the printing side of the main window: it lists Windows printers, registers this computer
 * with the server and runs a print queue for each store of the signed-in account. CicloDaFila
 * drives the work and runs its steps in order. It rescans printers, syncs the session cookie from
 * WebView2, refreshes the store list and checks the chosen printer, then calls FilaDaLoja per
 * store to ping, fetch jobs, print them and post each result. Every HTTP call is built by Pedido,
 * which attaches the session cookie and/or the device key. GarantirChaveDoAparelho obtains that
 * key, and DescobrirLojas drops it when the server answers 401. ConferirPedidosNovos separately
 * polls for new orders to update the tray icon.
 */
using System.Text;
using System.Text.Json;

namespace RenvoNor;

public partial class MainForm : Form {
    /// <summary>
    /// Com a variável NORSARIX_TESTE_URL apontando para um staging, o app usa esse endereço;
    /// sem ela, usa o endereço de produção.
    /// </summary>
    internal static readonly string BaseUrl = (Environment.GetEnvironmentVariable("NORSARIX_TESTE_URL") ?? "").StartsWith("https://staging.") // build de teste (NORSARIX_TESTE_URL)
        ? Environment.GetEnvironmentVariable("NORSARIX_TESTE_URL")!.TrimEnd('/')
        : "https://painel.example";

    /// <summary>
    /// Derived from BaseUrl at type initialisation, so it follows the same staging-or-production
    /// choice.
    /// </summary>
    private static readonly string DefaultMasterUrl = $"{BaseUrl}/app";
    internal static readonly Color BrandBg = Color.FromArgb(20, 20, 18);
    private static readonly Color BrandSurface = Color.FromArgb(29, 27, 22);
    private static readonly Color BrandAccent = Color.FromArgb(7, 66, 181); // #0742b5
    internal static readonly Color BrandText = Color.FromArgb(243, 241, 234);
    internal static readonly Color BrandMuted = Color.FromArgb(173, 168, 156);
    /// <summary>
    /// One shared client for every request in this file; the 20 s timeout applies to each
    /// SendAsync, and a timeout surfaces as an exception that the callers' catch blocks turn into
    /// log lines or status text.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly string ArquivoDaBarra = Path.Combine(Pastas.Raiz, "cor-da-barra.txt");

    /// <summary>
    /// Reloads the printer combo box and picks a selection, preferring the current selectedPrinter,
    /// then the Windows default, then the first entry. Example: options [A, B (default)] with
    /// selectedPrinter "a" selects A by case-insensitive match; with selectedPrinter "C" it selects
    /// B.
    /// </summary>
    private async Task LoadPrinterOptions() {
        // Guard flag so overlapping calls (the periodic scan and other callers) do not clear and
        // refill the list at the same time; the finally below always resets it.
        if (loadingPrinters) return;
        loadingPrinters = true;
        ultimaListaPedida = DateTime.Now;
        try {
            var options = await DetectarSemTravar(8000);
            // A null result means listing took longer than 8 s; the previous list and selection
            // are kept untouched.
            if (options == null) { status.Text = "O Windows está demorando para listar as impressoras. Tento de novo em instantes."; return; }
            impressorasDetectadas = options;
            printerSelect.Items.Clear();
            foreach (var printer in options) printerSelect.Items.Add(printer);

            if (options.Count == 0) {
                status.Text = "Nenhuma impressora encontrada no Windows. Ligue a impressora e confira o cabo.";
                return;
            }
            var saiuSozinho = EscolherImpressoraSozinho(options);
            var index = options.FindIndex(item => string.Equals(item.Name, selectedPrinter, StringComparison.OrdinalIgnoreCase));
            if (index < 0) index = options.FindIndex(item => item.IsDefault);
            if (index < 0) index = 0;
            printerSelect.SelectedIndex = index;
            selectedPrinter = options[index].Name;
            status.Text = (saiuSozinho ? "Impressora encontrada automaticamente: " + selectedPrinter : "Impressora: " + selectedPrinter);
        }
        finally { loadingPrinters = false; }
        // Only reached after a successful, non-empty load, because the early returns inside try
        // leave the method after finally runs.
        if (painelAssumiu) ResponderEstadoParaPagina();
    }

    /// <summary>De tempos em tempos confere se apareceu ou sumiu impressora e recarrega a lista.</summary>
    private async Task VarrerImpressorasDeTempoEmTempo() {
        // Throttles rescans to at most one per 60 seconds, however often the queue cycle calls
        // this.
        if ((DateTime.Now - ultimaVarredura).TotalSeconds < 60) return;
        ultimaVarredura = DateTime.Now;
        var novas = await DetectarSemTravar(8000);
        // An empty or timed-out listing is ignored, so a momentary glitch does not wipe the known
        // printers.
        if (novas == null || novas.Count == 0) return;
        // Change means a different count or a new name not seen before (names compared
        // case-sensitively here); a reload also happens when no printer is saved, so one can be
        // chosen automatically.
        var mudou = novas.Count != impressorasDetectadas.Count
            || novas.Any(o => !impressorasDetectadas.Any(i => i.Name == o.Name));
        if (!mudou && LoadSelectedPrinter().Length > 0) return;
        await LoadPrinterOptions();
    }

    /// <summary>
    /// Prints a fixed text page on the selected printer and reports success in the status bar or
    /// the error in the footer, writing the outcome to the log either way.
    /// </summary>
    private async Task PrintTest() {
        if (selectedPrinter.Length == 0) {
            AvisarNoRodape("Escolha uma impressora antes de imprimir o teste.");
            return;
        }
        status.Text = "Enviando teste para " + selectedPrinter + "...";
        var txt = string.Join("\n", new[] {
            "NORSARIX", "Teste de impressão", "",
            "Impressora: " + selectedPrinter,
            "Data: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm"),
            "",
            "Se você está lendo isto, a impressora",
            "está configurada corretamente."
        });
        // Captures the selection before the background task, so the print, log and message all
        // refer to the printer chosen when the test started.
        var impressora = selectedPrinter;
        // Printing runs off the UI thread; any exception is turned into its message, with an empty
        // string meaning success.
        var erro = await Task.Run(() => {
            try { ImpressoraWindows.Imprimir(impressora, txt, "NorsaRix Teste"); return ""; }
            catch (Exception ex) { return ex.Message; }
        });
        Registro.Escrever("teste de impressao em " + impressora + ": " + (erro.Length == 0 ? "ok" : erro));
        if (erro.Length == 0) status.Text = "Teste impresso em " + impressora;
        else AvisarNoRodape(erro);
    }

    private string DeviceIdPath() => ArquivoDeConfig("device-id.txt");

    /// <summary>
    /// Returns a persisted identifier, creating it on first use. A new id is "win-" plus the first
    /// 16 hex digits of a GUID, 20 characters in all. A blank file is treated as missing and
    /// overwritten.
    /// </summary>
    private string LoadOrCreateDeviceId() {
        try {
            if (File.Exists(DeviceIdPath())) {
                var existing = File.ReadAllText(DeviceIdPath()).Trim();
                if (existing.Length > 0) return existing;
            }
            var id = "win-" + Guid.NewGuid().ToString("N")[..16];
            File.WriteAllText(DeviceIdPath(), id, Encoding.UTF8);
            return id;
        }
        catch { return "win-" + Environment.MachineName.ToLowerInvariant(); }
    }

    /// <summary>Lê o cookie de sessão que o WebView2 guardou no login - o mesmo que o app já usa.</summary>
    private async Task<string> LerCookieDaSessao() {
        // Returns the cookie in "name=value" form, ready for a Cookie header; any failure,
        // including WebView2 not being initialised yet, yields an empty string.
        try {
            foreach (var cookie in await webView.CoreWebView2.CookieManager.GetCookiesAsync(BaseUrl))
                if (cookie.Name == "soltara_session") return cookie.Name + "=" + cookie.Value;
        } catch { }
        return "";
    }

    /// <summary>Pedido autenticado diretamente pela sessão do painel - sem precisar de uma barra de impressão aberta.</summary>
    private HttpRequestMessage Pedido(HttpMethod metodo, string url, object? corpo = null) {
        // Either or both credentials may be sent; the server receives the session cookie and the
        // device key whenever they are non-empty.
        var req = new HttpRequestMessage(metodo, url);
        // TryAddWithoutValidation lets the raw cookie string through without header parsing.
        if (sessionCookie.Length > 0) req.Headers.TryAddWithoutValidation("Cookie", sessionCookie);
        if (chaveDoAparelho.Length > 0) req.Headers.TryAddWithoutValidation("X-NorsaRix-Aparelho", chaveDoAparelho);
        req.Headers.TryAddWithoutValidation("Accept", "application/json");
        if (corpo != null) req.Content = new StringContent(JsonSerializer.Serialize(corpo), Encoding.UTF8, "application/json");
        return req;
    }

    /// <summary>
    /// Leva a chave do aparelho num cookie do próprio painel - cookie do HttpClient
    /// não reaparece sozinho nas abas do painel, e o painel precisa enxergar a chave.
    /// </summary>
    private void GravarCookieDaChave() {
        // Does nothing before a key exists or before WebView2 has a core instance; the key is
        // written again when it is next obtained.
        if (chaveDoAparelho.Length == 0 || webView.CoreWebView2 == null) return;
        try {
            var gerenciador = webView.CoreWebView2.CookieManager;
            // Scoped to the host of BaseUrl and path "/", Secure and HttpOnly, so page script
            // cannot read it but requests to the panel carry it.
            var cookie = gerenciador.CreateCookie("nippy_aparelho", chaveDoAparelho, new Uri(BaseUrl).Host, "/");
            cookie.IsSecure = true;
            cookie.IsHttpOnly = true;
            cookie.Expires = DateTime.Now.AddYears(2);
            gerenciador.AddOrUpdateCookie(cookie);
        }
        catch (Exception ex) { Registro.Escrever("cookie da chave: " + ex.Message); }
    }

    /// <summary>
    /// Depois que a conta entra no painel, pede uma chave para este aparelho - com ela o
    /// servidor passa a entregar notas sem o login.
    /// </summary>
    private async Task GarantirChaveDoAparelho() {
        // Runs at most one registration at a time and stops once a key exists; every early return
        // leaves the key empty, so a later call tries again.
        if (registrandoChave || chaveDoAparelho.Length > 0) return;
        registrandoChave = true;
        try {
            var cookie = await LerCookieDaSessao();
            if (cookie.Length == 0) return;
            // Storing the fresh cookie first lets Pedido authenticate the registration request
            // with the login session.
            sessionCookie = cookie;
            using var req = Pedido(HttpMethod.Post, BaseUrl + "/api/aparelho/registrar", new { device_id = deviceId, platform = "windows", name = Environment.MachineName });
            using var resp = await Http.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return;
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            var token = doc.RootElement.TryGetProperty("token", out var tk) ? tk.GetString() ?? "" : "";
            if (token.Length == 0) return;
            // The key is kept in memory, persisted through Chave and mirrored into the WebView2
            // cookie store, in that order.
            chaveDoAparelho = token;
            Chave.Gravar(token);
            GravarCookieDaChave();
            Registro.Escrever("aparelho registrado");
        }
        catch (Exception ex) { Registro.Escrever("registro do aparelho: " + ex.Message); }
        finally { registrandoChave = false; }
    }

    /// <summary>Descobre as lojas da própria conta.</summary>
    private async Task<bool> DescobrirLojas() {
        // Returns true only when at least one store slug was found; every other outcome, including
        // parse errors, returns false.
        try {
            using var req = Pedido(HttpMethod.Get, BaseUrl + "/api/minhas-lojas");
            using var resp = await Http.SendAsync(req);
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized) {
                // Chave recusada pelo servidor é descartada - o aparelho registra outra no próximo login.
                if (chaveDoAparelho.Length > 0) {
                    chaveDoAparelho = "";
                    // Clearing the persisted key too means the next start does not reuse it;
                    // GarantirChaveDoAparelho can then register a new one.
                    Chave.Gravar("");
                    Registro.Escrever("chave do aparelho recusada - sera registrada de novo no proximo login");
                }
                return false;
            }
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            // Conta Superadmin não tem loja - ela administra o painel.
            if (doc.RootElement.TryGetProperty("is_master", out var master) && master.ValueKind == JsonValueKind.True) {
                contaSuperadmin = true;
                lojas = new List<string>();
                // Returns false with contaSuperadmin set, which CicloDaFila uses to pick its
                // status message.
                return false;
            }
            contaSuperadmin = false;
            // Entries without a usable slug are dropped. Example: [{"slug":"a"},{"nome":"x"}]
            // becomes ["a"].
            lojas = doc.RootElement.TryGetProperty("lojas", out var items)
                ? items.EnumerateArray().Select(x => x.TryGetProperty("slug", out var s) ? s.GetString() ?? "" : "").Where(s => s.Length > 0).ToList()
                : new List<string>();
            // Timestamp read by CicloDaFila to refresh the list after five minutes; it is only set
            // on a successful parse.
            lojasEm = DateTime.Now;
            return lojas.Count > 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// Fila de impressão: avisa o NorsaRix que está ligado, pega os pedidos com status de
    /// imprimir e manda para a impressora escolhida no próprio app — sem barra de impressão.
    /// </summary>
    private async Task CicloDaFila() {
        // Reentrancy guard: a cycle that is still awaiting network or printer calls makes later
        // calls return at once.
        if (ocupadoNaFila) return;
        ocupadoNaFila = true;
        try {
            // De tempos em tempos confere se alguma impressora apareceu ou sumiu.
            await VarrerImpressorasDeTempoEmTempo();
            var cookie = await LerCookieDaSessao();
            // A changed session, such as a logout or a different account, empties the store list
            // and forces DescobrirLojas below to run again.
            if (cookie != sessionCookie) { sessionCookie = cookie; lojas = new List<string>(); }
            if (sessionCookie.Length == 0 && chaveDoAparelho.Length == 0) {
                status.Text = "Entre com seu login para a impressão automática começar.";
                return;
            }
            // Stores are refetched when the list is empty or more than 5 minutes old.
            if (lojas.Count == 0 || (DateTime.Now - lojasEm).TotalMinutes > 5) {
                if (!await DescobrirLojas()) {
                    status.Text = contaSuperadmin ? "Conta Superadmin não imprime pedidos. Entre com a conta da loja." : "Não consegui identificar a loja desta conta.";
                    return;
                }
            }
            var impressoraSalva = LoadSelectedPrinter();
            if (impressoraSalva.Length == 0) {
                status.Text = "Não encontrei uma impressora de cupom. Escolha a impressora em \"Este computador\".";
                return;
            }
            // The queue only prints when the saved choice and the current selection agree,
            // compared case-insensitively; otherwise jobs stay on the server.
            if (!string.Equals(impressoraSalva, selectedPrinter, StringComparison.OrdinalIgnoreCase)) {
                AvisarNoRodape("A impressora escolhida (" + impressoraSalva + ") não foi encontrada. Confira se está ligada e o cabo, ou escolha outra em \"Este computador\".");
                return;
            }
            var impressora = selectedPrinter;
            // The status query is capped at 10 s; on timeout the fallback text is reported in the
            // ping.
            estadoDaImpressora = await ComLimite(() => ImpressoraWindows.Estado(impressora), 10000, "sem resposta do Windows");

            // Cada loja tem o próprio ping e os próprios pedidos.
            foreach (var slug in lojas.ToList()) await FilaDaLoja(slug);
        }
        catch (Exception ex) {
            Registro.Escrever("fila: " + ex.Message);
            status.Text = "Fila de impressão: " + ex.Message;
        }
        finally {
            ocupadoNaFila = false;
            // Runs on every exit path, including the early returns, so the footer always reflects
            // the latest state.
            AtualizarRodape();
        }
    }

    /// <summary>Fila de impressão de UMA loja - ping e notas usam o endereço dela.</summary>
    private async Task FilaDaLoja(string slug) {
        // Slug is URL-escaped, e.g. "loja a" becomes "loja%20a".
        var baseApi = BaseUrl + "/api/loja/" + Uri.EscapeDataString(slug) + "/agent";
        // Situação da impressora escolhida e das impressoras detectadas neste computador.
        var printerSel = impressorasDetectadas.FirstOrDefault(item => string.Equals(item.Name, selectedPrinter, StringComparison.OrdinalIgnoreCase));
        var sitReq = Pedido(HttpMethod.Post, baseApi + "/ping", new {
            device_id = deviceId, label = Environment.MachineName, platform = "windows", app_version = CurrentVersion,
            printer_selected = selectedPrinter, printer_detected = selectedPrinter,
            driver = printerSel?.Driver ?? "", port = printerSel?.Port ?? "", estado_impressora = estadoDaImpressora,
            erro = erroParaInformar,
            impressoras = impressorasDetectadas.Select(item => new { name = item.Name, driver = item.Driver, port = item.Port, is_default = item.IsDefault }).ToArray()
        });
        // A successful ping clears erroParaInformar. An error recorded while printing below is
        // therefore sent with the next cycle's ping.
        using (sitReq) { using var sitResp = await Http.SendAsync(sitReq); if (sitResp.IsSuccessStatusCode) erroParaInformar = ""; }

        // At most 5 jobs per store per cycle; device_id lets the server hand out jobs meant for
        // this computer.
        using var req = Pedido(HttpMethod.Get, baseApi + "/print-jobs?limit=5&device_id=" + Uri.EscapeDataString(deviceId));
        using var resp = await Http.SendAsync(req);
        if (!resp.IsSuccessStatusCode) return;
        var body = await resp.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(body);
        if (!doc.RootElement.TryGetProperty("jobs", out var jobs) || jobs.GetArrayLength() == 0) {
            status.Text = "Impressora: " + selectedPrinter + " — aguardando pedidos" + (impressasNaSessao > 0 ? " (" + impressasNaSessao + " impressas)" : "");
            return;
        }
        var falhaPorImpressora = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var job in jobs.EnumerateArray()) {
            var id = job.TryGetProperty("id", out var jid) ? jid.GetInt64() : 0;
            var texto = job.TryGetProperty("content", out var c) ? c.GetString() ?? "" : "";
            // Malformed jobs are skipped without posting a result.
            if (id == 0 || texto.Length == 0) continue;
            string erro;
            // Nota que já saiu neste computador foi impressa - só confirma, não reimprime.
            if (NotasImpressas.JaSaiu(id)) {
                erro = "";
                Registro.Escrever("nota " + id + " ja tinha saido neste computador - so confirmada");
            }
            else {
                // A nota pode pedir uma impressora própria (ex.: a da cozinha).
                var pedida = job.TryGetProperty("printer", out var pr) ? (pr.GetString() ?? "").Trim() : "";
                var impressora = selectedPrinter;
                var impressoraErro = "";
                if (pedida.Length > 0) {
                    var encontrada = impressorasDetectadas.FirstOrDefault(item => string.Equals(item.Name, pedida, StringComparison.OrdinalIgnoreCase));
                    // Uses the detected name so the Windows printer name keeps its exact casing.
                    if (encontrada != null) impressora = encontrada.Name;
                    else if (ImpressoraBluetooth.Porta(pedida) != null) impressora = pedida; // impressora Bluetooth (porta serial)
                    else impressoraErro = "A impressora " + pedida + " não foi encontrada neste computador. Confira se ela está ligada e instalada no Windows.";
                }
                if (impressoraErro.Length > 0) erro = impressoraErro;
                else if (falhaPorImpressora.TryGetValue(impressora, out erro)) { }
                else {
                    status.Text = "Imprimindo pedido...";
                    erro = await Task.Run(() => {
                        try { ImpressoraWindows.Imprimir(impressora, texto, "NorsaRix Pedido " + id); return ""; }
                        catch (Exception ex) { return ex.Message; }
                    });
                    // The job is marked locally before its result is posted, so the JaSaiu check
                    // above prevents a reprint if the post fails.
                    if (erro.Length == 0) { NotasImpressas.Marcar(id); impressasNaSessao++; }
                    else {
                        falhaPorImpressora[impressora] = erro;
                        // O erro da impressora escolhida vai no próximo ping.
                        if (string.Equals(impressora, selectedPrinter, StringComparison.OrdinalIgnoreCase)) erroParaInformar = erro;
                    }
                }
                Registro.Escrever("nota " + id + " (" + slug + (pedida.Length > 0 ? ", " + pedida : "") + "): " + (erro.Length == 0 ? "impressa" : erro));
            }
            using var resultReq = Pedido(HttpMethod.Post, baseApi + "/print-jobs/" + id + "/result",
                erro.Length == 0 ? new { success = true } : (object)new { success = false, error = erro });
            // A failed result post is only logged; the server may offer the job again, and it is
            // then confirmed without a reprint.
            try { using var _r = await Http.SendAsync(resultReq); }
            catch (Exception ex) { Registro.Escrever("resultado da nota " + id + " nao chegou ao servidor: " + ex.Message); }
            if (erro.Length == 0) status.Text = "Pedido impresso (" + impressasNaSessao + " nesta sessão)";
            else AvisarNoRodape(erro);
        }
    }

    /// <summary>
    /// Confere silenciosamente se chegou pedido novo e atualiza a bandeja; com a janela
    /// fora de foco, avisa com um balão e um som.
    /// </summary>
    private async Task ConferirPedidosNovos() {
        // Needs some credential; without one there is nothing to poll.
        if (sessionCookie.Length == 0 && chaveDoAparelho.Length == 0) return;
        try {
            using var req = Pedido(HttpMethod.Get, BaseUrl + "/api/app/novidades");
            using var resp = await Http.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return;
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            var root = doc.RootElement;
            var esperando = root.TryGetProperty("pedidos_esperando", out var e) ? e.GetInt32() : 0;
            var ultimoId = root.TryGetProperty("ultimo_pedido_id", out var u) ? u.GetInt32() : 0;

            var texto = esperando > 0 ? "NorsaRix · " + esperando + (esperando == 1 ? " pedido esperando" : " pedidos esperando") : "NorsaRix";
            // The tray text is cut to at most 63 characters.
            bandeja.Text = texto.Length > 63 ? texto[..63] : texto;

            // A negative value marks the first sample: it only records the latest id. Example: the
            // first poll returns 40 and shows no alert; the next returns 42, alerts and stores 42;
            // another 42 does nothing.
            if (ultimoPedidoVisto < 0) { ultimoPedidoVisto = ultimoId; return; } // primeira amostra só marca
            if (ultimoId <= ultimoPedidoVisto) return;
            ultimoPedidoVisto = ultimoId;
            // A tela já está na frente, o atendente está nela - não precisa avisar.
            if (Visible && WindowState != FormWindowState.Minimized && ContainsFocus) return;

            var titulo = "Pedido novo";
            var corpo = "Clique para abrir o NorsaRix.";
            if (root.TryGetProperty("ultimo", out var ultimo) && ultimo.ValueKind == JsonValueKind.Object) {
                titulo = ultimo.TryGetProperty("titulo", out var t) ? t.GetString() ?? titulo : titulo;
                var total = ultimo.TryGetProperty("total", out var v) ? v.GetDouble() : 0;
                // Formatted with Brazilian culture, so 12.5 shows as "12,50".
                if (total > 0) corpo = "R$ " + total.ToString("0.00", new System.Globalization.CultureInfo("pt-BR")) + " · clique para abrir";
            }
            bandeja.ShowBalloonTip(8000, titulo, corpo, ToolTipIcon.Info);
            System.Media.SystemSounds.Exclamation.Play();
        }
        catch { }
    }

    private sealed class ZoomOption {
        public string Label { get; init; } = "100%";
        public double Factor { get; init; } = 1.0;
        /// <summary>
        /// The label is what the combo box shows for this option.
        /// </summary>
        public override string ToString() => Label;
    }

    private sealed class PrinterOption {
        public string Name { get; init; } = "";
        public string Driver { get; init; } = "";
        public string Port { get; init; } = "";
        public bool IsDefault { get; init; }
        /// <summary>
        /// Shown in printerSelect; the Windows default gets a suffix, e.g. "Caixa (padrão)".
        /// </summary>
        public override string ToString() => Name + (IsDefault ? " (padrão)" : "");
    }

}
