/*
 * Checks the rules the program's tasks lean on, through reflection on MainForm's private members
 * and direct calls to its static helpers. These rules are receipt printer choice, CSS colour
 * parsing, the update check and installer check, the queue with a missing printer, spooler errors
 * and status words, receipt bytes and the printed-id history. Each test inherits Teste, so it
 * starts with an empty data folder and the panel reset. Tests that build a window run through
 * NaTela on the screen thread.
 */
using System.Collections;
using System.Reflection;
using System.Security.Cryptography;

namespace RenvoNor.Tests;

/// <summary>As regras e os caminhos de erro em que as tarefas se apoiam.</summary>
public class RegrasTests : Teste
{
    /// <summary>
    /// Builds a List of MainForm's private nested PrinterOption by reflection, since the type
    /// cannot be named here. CreateInstance with true allows a non-public constructor. The list is
    /// returned as object so Chamar can pass it as one argument.
    /// </summary>
    private static object Opcoes(params (string Nome, string Driver, string Porta)[] impressoras)
    {
        var tipo = typeof(MainForm).GetNestedType("PrinterOption", BindingFlags.NonPublic)!;
        var lista = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(tipo))!;
        foreach (var (nome, driver, porta) in impressoras)
        {
            var opcao = Activator.CreateInstance(tipo, true)!;
            tipo.GetProperty("Name")!.SetValue(opcao, nome);
            tipo.GetProperty("Driver")!.SetValue(opcao, driver);
            tipo.GetProperty("Port")!.SetValue(opcao, porta);
            lista.Add(opcao);
        }
        return lista;
    }

    [Fact]
    public Task ImpressoraDeCupom_PontuaDescartaPdfENoEmpateDeixaOLojistaEscolher() => NaTela(async () =>
    {
        using var janela = new MainForm();
        // Two receipt printers with nothing to set them apart make the method return false and
        // leave selectedPrinter untouched, so the shop owner chooses.
        var empate = Opcoes(("Elgin i9", "Elgin", "USB001"), ("Tanca Termica", "Tanca", "USB002"));
        Assert.False((bool)(await Chamar(janela, "EscolherImpressoraSozinho", empate))!);
        Assert.Equal("", Campo<string>(janela, "selectedPrinter"));

        // Sem o descarte, o PDF (pos, 80mm, thermal, receipt e USB: 43 pontos) passaria a Elgin (23).
        var opcoes = Opcoes(("Microsoft Print to PDF", "POS 80mm Thermal Receipt", "USB003"), ("Elgin i9", "Elgin", "USB001"), ("Escritorio", "HP", "IP_1"));
        // With the PDF printer discarded, Elgin i9 beats the HP on an IP port, the method returns
        // true and stores the name.
        Assert.True((bool)(await Chamar(janela, "EscolherImpressoraSozinho", opcoes))!);
        Assert.Equal("Elgin i9", Campo<string>(janela, "selectedPrinter"));

        // Com uma escolha salva, não mexe.
        Assert.False((bool)(await Chamar(janela, "EscolherImpressoraSozinho", Opcoes(("Tanca Termica", "Tanca", "USB002"))))!);
    });

    [Fact]
    public async Task CorCss_HexRgbETransparente()
    {
        // LerCorCss is static, so the owner is null. The rgba result equals the opaque colour
        // under ToArgb, so the 0.9 alpha is not kept. A fully transparent rgba and an unknown word
        // give null.
        Assert.Equal(Color.FromArgb(0x12, 0x34, 0x56).ToArgb(), ((Color)(await Chamar(null, "LerCorCss", "#123456"))!).ToArgb());
        Assert.Equal(Color.FromArgb(18, 52, 86).ToArgb(), ((Color)(await Chamar(null, "LerCorCss", "rgba(18, 52, 86, 0.9)"))!).ToArgb());
        Assert.Null(await Chamar(null, "LerCorCss", "rgba(0, 0, 0, 0)"));
        Assert.Null(await Chamar(null, "LerCorCss", "azul"));
    }

    [Fact]
    public async Task Conferir_RecusaDownloadEmOutroHost()
    {
        await Api("/teste/config", new { latest_version = "9.3.0" });
        Assert.Equal("9.3.0", (await Atualizador.Conferir(BaseUrl, "2.5.12", CancellationToken.None))!.Numero);
        await Api("/teste/config", new { download_url = "https://outro.example/instalador.exe" });
        // Only the download address changed, yet Conferir now gives null because that address is
        // on another host.
        Assert.Null(await Atualizador.Conferir(BaseUrl, "2.5.12", CancellationToken.None));
    }

    [Fact]
    public async Task ArquivoConfere_RecusaArquivoCurtoEHashErrado()
    {
        // A 1000-byte file with its right hash is refused, so size alone fails. At 1,100,000 bytes
        // a wrong hash is refused, and the right hash in upper case is accepted, so the hex
        // comparison ignores case.
        var arquivo = Path.Combine(Pastas.Raiz, "instalador.exe");
        File.WriteAllBytes(arquivo, new byte[1000]);
        Assert.False(await Atualizador.ArquivoConfere(arquivo, Hash(arquivo)));
        File.WriteAllBytes(arquivo, new byte[1_100_000]);
        Assert.False(await Atualizador.ArquivoConfere(arquivo, new string('a', 64)));
        Assert.True(await Atualizador.ArquivoConfere(arquivo, Hash(arquivo).ToUpperInvariant()));

        // SHA-256 of the whole file as 64 lowercase hex digits, with BitConverter's dashes
        // removed.
        static string Hash(string arquivo)
        {
            using var sha = SHA256.Create();
            return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(arquivo))).Replace("-", "").ToLowerInvariant();
        }
    }

    [Fact]
    public Task Fila_ImpressoraEscolhidaSumidaParaSemImprimirEmOutra() => NaTela(async () =>
    {
        var loja = await LojaComChave();
        // Written before Abrir so the window starts with a saved printer that the spooler stub
        // does not have.
        File.WriteAllText(Path.Combine(Pastas.Raiz, "printer-selected.txt"), "Sumiu");
        var id = await NovaNota(loja, "Nao pode sair");
        var janela = await Abrir();
        try
        {
            // Both existing printers are summed to prove the note went to neither of them.
            var antes = Documentos("Escritorio").Length + Documentos("POS-80 Termica").Length;
            await Chamar(janela, "CicloDaFila");
            Assert.Equal(antes, Documentos("Escritorio").Length + Documentos("POS-80 Termica").Length);
            Assert.Contains("(Sumiu) não foi encontrada", Campo<Label>(janela, "status").Text);
            Assert.True((await Nota(id)).GetProperty("pendente").GetBoolean());
        }
        finally { Fechar(janela); }
    });

    [Fact]
    public Task Fila_NotaParaImpressoraDesconhecidaInformaOErro() => NaTela(async () =>
    {
        var loja = await LojaComChave();
        // A note addressed to an unknown printer stays pending, and the reason reaches the panel
        // in the job's erro field.
        var id = await NovaNota(loja, "Vai para a cozinha", "Cozinha");
        var janela = await Abrir();
        try
        {
            await Chamar(janela, "CicloDaFila");
            var nota = await Nota(id);
            Assert.True(nota.GetProperty("pendente").GetBoolean());
            Assert.Contains("Cozinha não foi encontrada", nota.GetProperty("erro").GetString());
        }
        finally { Fechar(janela); }
    });

    [Fact]
    public void Spooler_ImpressoraDesconhecidaFalhaComOCodigoDoWindowsEOStatusViraPalavra()
    {
        // The exception message carries 1801. Estado turns the status file into words, and the
        // file is deleted in finally so later tests see Escritorio ready.
        var erro = Assert.Throws<InvalidOperationException>(() => ImpressoraWindows.Imprimir("Nao Existe", "x", "teste"));
        Assert.Contains("1801", erro.Message);
        Assert.Equal("não encontrada", ImpressoraWindows.Estado("Nao Existe"));
        Assert.Equal("pronta", ImpressoraWindows.Estado("POS-80 Termica"));
        var status = Path.Combine(Impressoras, "Escritorio", "status");
        File.WriteAllText(status, "0x10"); // PRINTER_STATUS_PAPER_OUT
        try { Assert.Equal("sem papel", ImpressoraWindows.Estado("Escritorio")); }
        finally { File.Delete(status); }
    }

    [Fact]
    public void Nota_ComecaComEscArrobaUsa850ETerminaComCorte()
    {
        // Açaí traced: ESC @ resets and ESC t 2 selects the code page. Then A, ç, a and í become
        // 0x41, 0x87, 0x61 and 0xA1 in code page 850, and GS V 0 at the end cuts the paper.
        var bytes = ImpressoraWindows.BytesDaNota("Açaí");
        Assert.Equal(new byte[] { 0x1B, 0x40, 0x1B, 0x74, 2 }, bytes.Take(5));
        Assert.Equal(new byte[] { 0x41, 0x87, 0x61, 0xA1 }, bytes.Skip(5).Take(4));
        Assert.Equal(new byte[] { 0x1D, 0x56, 0 }, bytes.Skip(bytes.Length - 3));
    }

    [Fact]
    public void NotasImpressas_FicamNoArquivoSoAsUltimas()
    {
        // Marking ids 1 to 501 drops only id 1, so the file keeps the last 500.
        for (long id = 1; id <= 501; id++) NotasImpressas.Marcar(id);
        Assert.False(NotasImpressas.JaSaiu(1));
        Assert.True(NotasImpressas.JaSaiu(2));
        Assert.True(NotasImpressas.JaSaiu(501));
    }
}
