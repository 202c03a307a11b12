using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Timer = System.Windows.Forms.Timer;

namespace RenvoNor.Tests;

/// <summary>Um teste curto para cada tarefa do programa, pela janela como o Program a abre.</summary>
public class TarefasTests : Teste
{
    /// <summary>
    /// Shows the splash and polls for up to 40 s until it disposes itself, then returns the Fim it
    /// recorded.
    /// </summary>
    private static async Task<Abertura.Resultado> Splash()
    {
        var abertura = new Abertura(BaseUrl, "2.5.12");
        abertura.Show();
        await Ate(() => abertura.IsDisposed, 40);
        return abertura.Fim;
    }

    /// <summary>
    /// Counts the lines the installer stub left in the file named by INSTALADOR_REGISTRO, with 0
    /// before it exists. Each run of the installer shows up as a rise in this count.
    /// </summary>
    private static int Instalacoes() => File.Exists(RegistroDoInstalador) ? File.ReadAllLines(RegistroDoInstalador).Length : 0;

    [Fact]
    public Task Inicio_AberturaAbreAJanelaQueChegaNaFila() => NaTela(async () =>
    {
        // With factory config (latest 2.5.12, nothing required) the splash opens the window. parar
        // false keeps filaTimer running so its Enabled state can be checked.
        Assert.Equal(Abertura.Resultado.Abrir, await Splash());
        var janela = await Abrir(parar: false);
        try
        {
            Assert.True(Campo<Timer>(janela, "filaTimer").Enabled);
            Assert.Contains("abriu versao 2.5.12", Log());
        }
        finally { Fechar(janela); }
    });

    [Fact]
    public Task AtualizacaoNaAbertura_BaixaConfereOHashERodaOInstalador() => NaTela(async () =>
    {
        // With an update required and this hash, the log reports the download as not matching, the
        // splash still opens the window and no installer run is added.
        await Api("/teste/config", new { latest_version = "9.1.0", update_required = true, sha256 = new string('0', 64) });
        var antes = Instalacoes();
        Assert.Equal(Abertura.Resultado.Abrir, await Splash());
        Assert.Contains("arquivo baixado nao confere", Log());
        Assert.Equal(antes, Instalacoes());

        await Api("/teste/config", new { sha256 = "" });
        // After the hash changes, the splash returns Atualizar. The installer runs in the
        // background, so the test polls for a new line.
        Assert.Equal(Abertura.Resultado.Atualizar, await Splash());
        await Ate(() => Instalacoes() > antes);
        // The last installer line ends with the file name built from the version, followed by the
        // silent switch /S.
        Assert.EndsWith("nippyai-setup-9.1.0.exe /S", File.ReadAllLines(RegistroDoInstalador).Last());
    });

    [Fact]
    public Task MensagensDaPagina_EstadoRespondeVersaoImpressorasEZoom() => NaTela(async () =>
    {
        var janela = await Abrir();
        try
        {
            // Cleared first so the wait below matches only the reply to this request, which is the
            // last line written.
            ParaPagina.GetStringBuilder().Clear();
            DaPagina.Mandar("{\"nb\":\"estado\"}");
            await Ate(() => ParaPagina.ToString().Contains("\"type\":\"estado\""));
            var estado = System.Text.Json.JsonDocument.Parse(ParaPagina.ToString().Trim().Split('\n').Last()).RootElement;
            Assert.Equal("2.5.12", estado.GetProperty("version").GetString());
            Assert.Contains("POS-80 Termica", estado.GetProperty("printers").EnumerateArray().Select(p => p.GetString()));
            // Besides version and the printer list, the reply carries pageZoom, which is 0 in a
            // window whose zoom was never set.
            Assert.Equal(0, estado.GetProperty("pageZoom").GetDouble());
        }
        finally { Fechar(janela); }
    });

    [Fact]
    public Task FilaDeImpressao_ImprimeNaEscolhidaEConfirmaSemReimprimir() => NaTela(async () =>
    {
        var loja = await LojaComChave();
        var id = await NovaNota(loja, "Pedido da fila 4");
        var janela = await Abrir();
        try
        {
            // The note names no printer and still lands in POS-80 Termica, counted as exactly one
            // new document holding its text.
            var antes = Documentos("POS-80 Termica").Length;
            await Chamar(janela, "CicloDaFila");
            var documentos = Documentos("POS-80 Termica");
            Assert.Equal(antes + 1, documentos.Length);
            Assert.Contains(documentos, d => Texto(d).Contains("Pedido da fila 4"));
            Assert.False((await Nota(id)).GetProperty("pendente").GetBoolean());

            // Re-posts the same id as pending. The second cycle must not print it again, yet must
            // confirm it so it leaves the pending list.
            await Api("/teste/jobs", new { id, loja, texto = "Pedido da fila 4" });
            await Chamar(janela, "CicloDaFila");
            Assert.Equal(antes + 1, Documentos("POS-80 Termica").Length);
            Assert.False((await Nota(id)).GetProperty("pendente").GetBoolean());
        }
        finally { Fechar(janela); }
    });

    [Fact]
    public Task ChaveDoAparelho_RegistradaNoLoginEDescartadaNo401() => NaTela(async () =>
    {
        var janela = await Abrir();
        try
        {
            // Navigating the stub to the panel login makes the program save a device key. The test
            // polls until Chave holds it.
            Campo<Microsoft.Web.WebView2.WinForms.WebView2>(janela, "webView").CoreWebView2!.Navigate(BaseUrl + "/login?loja=loja-chave");
            await Ate(() => Chave.Ler().Length > 0);
            // With a valid key DescobrirLojas succeeds. After the panel revokes that token, the
            // call fails and the stored key is wiped.
            Assert.True((bool)(await Chamar(janela, "DescobrirLojas"))!);
            await Api("/teste/revogar", new { token = Chave.Ler() });
            Assert.False((bool)(await Chamar(janela, "DescobrirLojas"))!);
            Assert.Equal("", Chave.Ler());
        }
        finally { Fechar(janela); }
    });

    [Fact]
    public Task PedidoNovo_PrimeiraLeituraSoMarcaEUmIdMaiorMostraOBalao() => NaTela(async () =>
    {
        var loja = await LojaComChave();
        await NovaNota(loja, "primeiro");
        var janela = await Abrir();
        try
        {
            // Hidden, the window can only announce new orders through the tray balloon, which the
            // handler counts.
            janela.Hide();
            var baloes = 0;
            Campo<NotifyIcon>(janela, "bandeja").BalloonTipShown += (_, _) => baloes++;
            // The first reading only records the highest id and shows nothing. A later order with
            // a higher id shows one balloon and becomes ultimoPedidoVisto.
            await Chamar(janela, "ConferirPedidosNovos");
            Assert.Equal(0, baloes);
            var id = await NovaNota(loja, "segundo");
            await Chamar(janela, "ConferirPedidosNovos");
            Assert.Equal(1, baloes);
            Assert.Equal(id, Campo<int>(janela, "ultimoPedidoVisto"));
        }
        finally { Fechar(janela); }
    });

    [Fact]
    public Task AtualizacaoRodando_FaixaTelaObrigatoriaESemShaRecusa() => NaTela(async () =>
    {
        var janela = await Abrir();
        try
        {
            // A newer optional version shows only the banner. Once it is required, the blocking
            // screen appears as well.
            await Api("/teste/config", new { latest_version = "9.2.0" });
            await Chamar(janela, "CheckUpdate");
            Assert.True(Campo<Panel>(janela, "faixaAtualizacao").Visible);
            Assert.False(Campo<Panel>(janela, "telaObrigatoria").Visible);

            await Api("/teste/config", new { update_required = true });
            await Chamar(janela, "CheckUpdate");
            Assert.True(Campo<Panel>(janela, "telaObrigatoria").Visible);

            // Downloading without a hash is refused before any install, and the status names
            // SHA-256.
            Assert.False((bool)(await Chamar(janela, "BaixarEAplicarUpdate", BaseUrl + "/download/instalador-9.2.0.exe", "9.2.0", ""))!);
            Assert.Contains("SHA-256", Campo<Label>(janela, "status").Text);
        }
        finally { Fechar(janela); }
    });

    [Fact]
    public Task FecharVaiParaABandeja() => NaTela(async () =>
    {
        var janela = await Abrir();
        try
        {
            // With saindoDeVerdade still false, Close only hides to the tray, keeping the window
            // alive and flagging that the tray notice was given. Fechar later sets that flag so
            // the window really closes.
            janela.Close();
            Assert.False(janela.Visible);
            Assert.False(janela.IsDisposed);
            Assert.True(Campo<bool>(janela, "avisouBandeja"));
        }
        finally { Fechar(janela); }
    });

    [Fact]
    public Task Ajustes_ImpressoraEZoomFicamEOTesteSaiNaImpressora() => NaTela(async () =>
    {
        var janela = await Abrir();
        try
        {
            var impressoras = Campo<ComboBox>(janela, "printerSelect");
            // Items are matched by name prefix, so the printer's list text may carry more than its
            // name.
            impressoras.SelectedIndex = impressoras.Items.Cast<object>().ToList().FindIndex(i => i.ToString()!.StartsWith("Escritorio"));
            var zoom = Campo<ComboBox>(janela, "zoomSelect");
            zoom.SelectedIndex = zoom.Items.Cast<object>().ToList().FindIndex(i => i.ToString() == "125%");
            var antes = Documentos("Escritorio").Length;
            // The test print must add one document to the printer just picked.
            await Chamar(janela, "PrintTest");
            Assert.Equal(antes + 1, Documentos("Escritorio").Length);
        }
        finally { Fechar(janela); }

        // A fresh window must read both choices back from the data folder: the printer name and
        // 125% as 1.25.
        janela = await Abrir();
        try
        {
            Assert.Equal("Escritorio", Campo<string>(janela, "selectedPrinter"));
            Assert.Equal(1.25, Campo<double>(janela, "pageZoom"));
        }
        finally { Fechar(janela); }
    });

    [Fact]
    public Task ConfiguracaoRemota_IntervaloDaFilaEMiniTerminal() => NaTela(async () =>
    {
        // Remote config must reach the window on start: the queue timer takes 2000 ms and the
        // active mini-terminal moves the page to /app/preview.
        await Api("/teste/config", new { poll_ms = 2000, terminal_ativo = true });
        var janela = await Abrir();
        try
        {
            Assert.Equal(2000, Campo<Timer>(janela, "filaTimer").Interval);
            await Ate(() => Endereco(janela).EndsWith("/app/preview"));
        }
        finally { Fechar(janela); }
    });

    [Fact]
    public Task QuedaDeRede_SemInternetEVoltaComDuasRespostasDoPainel() => NaTela(async () =>
    {
        var janela = await Abrir();
        try
        {
            // A connection failure marks the window offline, says there is no internet and starts
            // the reconnection timer.
            await Chamar(janela, "ConfirmarQuedaDeRede", CoreWebView2WebErrorStatus.CannotConnect);
            Assert.True(Campo<bool>(janela, "semConexao"));
            Assert.Contains("Sem internet", Campo<Label>(janela, "status").Text);
            Assert.True(Campo<Timer>(janela, "reconexaoTimer").Enabled);

            // The first answer from the panel is not enough. Only the second call clears
            // semConexao.
            await Chamar(janela, "VerificarVolta");
            Assert.True(Campo<bool>(janela, "semConexao"));
            await Chamar(janela, "VerificarVolta");
            Assert.False(Campo<bool>(janela, "semConexao"));

            // A internet volta depois de outra queda: o mesmo cliente da conferência de fora vê a rede
            // de volta, e numa nova queda do painel não diz que falta internet.
            await Chamar(janela, "ConfirmarQuedaDeRede", CoreWebView2WebErrorStatus.CannotConnect);
            Assert.True(Campo<bool>(janela, "semConexao"));
            // Starts a second panel on port 5446 and waits until the outside check address
            // answers. The process is killed in finally so it cannot outlive the test.
            var fora = await InternetDeVolta();
            try
            {
                // The reconnection attempt reports the network back, and semConexao clears within
                // the polling window.
                await Chamar(janela, "TentarReconectar");
                Assert.StartsWith("Rede voltou", Campo<Label>(janela, "status").Text);
                await Ate(() => !Campo<bool>(janela, "semConexao"));
                await Chamar(janela, "ConfirmarQuedaDeRede", CoreWebView2WebErrorStatus.CannotConnect);
                Assert.False(Campo<bool>(janela, "semConexao"));
            }
            finally { fora.Kill(); fora.WaitForExit(); }
        }
        finally { Fechar(janela); }
    });

    [Fact]
    public Task CorDaBarra_GuardadaELidaNaProximaAbertura() => NaTela(async () =>
    {
        var janela = await Abrir();
        try
        {
            // The page reports its bar colour as CSS rgb. The window parses it, and the next
            // opening must read the same colour from its saved file.
            DaPagina.Mandar("{\"nb\":\"barra\",\"cor\":\"rgb(18, 52, 86)\"}");
            await Ate(() => Campo<Color>(janela, "corDaBarra").ToArgb() == Color.FromArgb(18, 52, 86).ToArgb());
        }
        finally { Fechar(janela); }
        janela = await Abrir();
        try { Assert.Equal(Color.FromArgb(18, 52, 86).ToArgb(), Campo<Color>(janela, "corDaBarra").ToArgb()); }
        finally { Fechar(janela); }
    });

    [Fact]
    public Task Janela_TamanhoEPosicaoFicamDeUmaAberturaParaOutra() => NaTela(async () =>
    {
        var janela = await Abrir();
        var lugar = new Rectangle(40, 30, 900, 700);
        try
        {
            // Set back to Normal first so the bounds assigned are the ones saved, and the reopened
            // window must restore both state and rectangle.
            janela.WindowState = FormWindowState.Normal;
            janela.Bounds = lugar;
        }
        finally { Fechar(janela); }
        janela = await Abrir();
        try
        {
            Assert.Equal(FormWindowState.Normal, janela.WindowState);
            Assert.Equal(lugar, janela.Bounds);
        }
        finally { Fechar(janela); }
    });

    [Fact]
    public Task IniciarComOWindows_ValorDoRunGravadoERemovido() => NaTela(async () =>
    {
        var janela = await Abrir();
        try
        {
            // The page toggles start with Windows. The Run value NorsaRix must point at an .exe
            // launched with --bandeja, and switching it off must remove it.
            DaPagina.Mandar("{\"nb\":\"inicioAutomatico\",\"ligado\":true}");
            await Ate(() => (bool)Chamar(null, "IniciaComWindows").Result!);
            using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.EndsWith(".exe\" --bandeja", (string)run!.GetValue("NorsaRix")!);
            DaPagina.Mandar("{\"nb\":\"inicioAutomatico\",\"ligado\":false}");
            await Ate(() => !(bool)Chamar(null, "IniciaComWindows").Result!);
        }
        finally { Fechar(janela); }
    });

    [Fact]
    public Task LinksDeFora_MapaSaiDoAppEOPainelAbreDentro() => NaTela(async () =>
    {
        var janela = await Abrir();
        try
        {
            var vistas = new List<string>();
            // Every navigation start is recorded, so the test can see a link was tried even when
            // the page itself does not move.
            Campo<Microsoft.Web.WebView2.WinForms.WebView2>(janela, "webView").CoreWebView2!.NavigationStarting += (_, e) => vistas.Add(e.Uri);
            // A maps link is tried but taken out of the app, so the address stays on the panel.
            DaPagina.Mandar("location https://www.google.com/maps/place/x");
            await Ate(() => vistas.Contains("https://www.google.com/maps/place/x"));
            Assert.StartsWith(BaseUrl, Endereco(janela));
            // Esta máquina não tem quem abra links: cada um entregue ao sistema deixa uma linha no registro.
            // Um arquivo local não sai do app nem vai ao sistema.
            DaPagina.Mandar("location file:///etc/hostname");
            await Ate(() => vistas.Contains("file:///etc/hostname"));
            // Exactly one link reached the system, the maps one. The local file produced no second
            // line and did not change the page.
            Assert.Single(Log().Split('\n'), l => l.Contains("nao abriu link de fora"));
            Assert.StartsWith(BaseUrl, Endereco(janela));
            // Panel addresses open inside the app, whether by location or by window.open.
            DaPagina.Mandar("location " + BaseUrl + "/app/loja/pedidos");
            await Ate(() => Endereco(janela).EndsWith("/app/loja/pedidos"));
            DaPagina.Mandar("window.open " + BaseUrl + "/app/loja/dentro");
            await Ate(() => Endereco(janela).EndsWith("/app/loja/dentro"));
            // AbreFora, called directly, does not send a search link out.
            Assert.False((bool)(await Chamar(null, "AbreFora", new Uri("https://www.google.com/search?q=x")))!);
        }
        finally { Fechar(janela); }
    });

    [Fact]
    public Task EnderecoAtual_SegueOMasterUrlDaMesmaOrigemEIgnoraOutra() => NaTela(async () =>
    {
        // A master_url on the panel's own origin moves the page there and is stored in masterUrl.
        await Api("/teste/config", new { master_url = BaseUrl + "/app/loja/nova" });
        var janela = await Abrir();
        try
        {
            await Ate(() => Endereco(janela).EndsWith("/app/loja/nova"));
            Assert.Equal(BaseUrl + "/app/loja/nova", Campo<string>(janela, "masterUrl"));

            // A master_url on another origin is ignored by the migration, and masterUrl keeps the
            // earlier value.
            await Api("/teste/config", new { master_url = "https://outro.example/app" });
            await Chamar(janela, "MigrarParaHiveAsync");
            Assert.Equal(BaseUrl + "/app/loja/nova", Campo<string>(janela, "masterUrl"));
        }
        finally { Fechar(janela); }
    });

    [Fact]
    public Task Bluetooth_PareamentoListadoENotaChegaNaPortaCom() => NaTela(async () =>
    {
        // The Bluetooth pairing is listed as a printer on port COM7. A note for it is written to
        // the COM7 file under PORTAS_COM_DIR and confirmed on the panel.
        Assert.Contains(ImpressoraWindows.Listar(), i => i.Nome == "MPT-II (Bluetooth)" && i.Porta == "COM7");
        var loja = await LojaComChave();
        var id = await NovaNota(loja, "Nota pelo Bluetooth", "MPT-II (Bluetooth)");
        var janela = await Abrir();
        try
        {
            await Chamar(janela, "CicloDaFila");
            Assert.Contains("Nota pelo Bluetooth", Texto(Path.Combine(Portas, "COM7")));
            Assert.False((await Nota(id)).GetProperty("pendente").GetBoolean());
        }
        finally { Fechar(janela); }
    });
}
