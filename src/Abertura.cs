namespace RenvoNor;

/// <summary>
/// A tela de abertura: a marca na frente do cliente enquanto confere se há versão nova.
/// Termina em Abrir (segue para a janela principal), Sair (fechada pelo X) ou Atualizar
/// (o instalador já abriu e o programa sai para a troca).
/// </summary>
internal sealed class Abertura : Form
{
    public enum Resultado { Abrir, Sair, Atualizar }

    public Resultado Fim { get; private set; } = Resultado.Sair;

    private readonly string baseUrl;
    private readonly string versaoAtual;
    private readonly CancellationTokenSource cancelar = new();
    private readonly Label situacao = new();
    private readonly ProgressBar barra = new();
    private bool decidiu;

    public Abertura(string baseUrl, string versaoAtual)
    {
        this.baseUrl = baseUrl;
        this.versaoAtual = versaoAtual;
        Text = "NorsaRix";
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(420, 190);
        BackColor = MainForm.BrandBg;

        var nome = new Label
        {
            Text = "NorsaRix", Dock = DockStyle.Top, Height = 100, TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = MainForm.BrandText, Font = new Font(Font.FontFamily, 24, FontStyle.Bold)
        };
        situacao.Text = "Conferindo a versão…";
        situacao.Dock = DockStyle.Top;
        situacao.Height = 40;
        situacao.TextAlign = ContentAlignment.MiddleCenter;
        situacao.ForeColor = MainForm.BrandMuted;
        barra.Dock = DockStyle.Top;
        barra.Height = 12;
        barra.Visible = false;
        Controls.Add(barra);
        Controls.Add(situacao);
        Controls.Add(nome);

        Shown += async (_, _) =>
        {
            var resultado = await Decidir();
            // Fechada pelo X no meio: fica o Sair.
            if (cancelar.IsCancellationRequested) return;
            decidiu = true;
            Fim = resultado;
            Close();
        };
        FormClosing += (_, _) => { if (!decidiu) cancelar.Cancel(); };
    }

    private async Task<Resultado> Decidir()
    {
        Atualizador.Versao? v;
        using (var limite = CancellationTokenSource.CreateLinkedTokenSource(cancelar.Token))
        {
            limite.CancelAfter(8000);
            v = await Atualizador.Conferir(baseUrl, versaoAtual, limite.Token);
        }
        if (v == null) return Resultado.Abrir;

        string? arquivo = Atualizador.ArquivoDa(v);
        if (!await Atualizador.ArquivoConfere(arquivo, v.Sha))
        {
            // Opcional: baixa em segundo plano e instala na próxima abertura.
            if (!v.Obrigatoria)
            {
                Atualizador.BaixandoEmSegundoPlano = Task.Run(() => Atualizador.Baixar(v, null, CancellationToken.None));
                return Resultado.Abrir;
            }
            situacao.Text = "Baixando a versão " + v.Numero + "…";
            barra.Visible = true;
            arquivo = await Atualizador.Baixar(v, (lidos, total) =>
            {
                if (total > 0) barra.Value = (int)Math.Min(100, lidos * 100 / total);
            }, cancelar.Token);
            if (arquivo == null) return Resultado.Abrir;
        }

        // Um instalador que já rodou 3 vezes e não trocou a versão não roda de novo.
        if (Atualizador.Tentativas(v.Numero) >= 3) return Resultado.Abrir;
        situacao.Text = "Instalando a versão " + v.Numero + "…";
        return Atualizador.Instalar(arquivo, v.Numero) ? Resultado.Atualizar : Resultado.Abrir;
    }
}
