using System.Text.Json;

namespace RenvoNor;

public partial class MainForm : Form
{
    // 61 ganhou um endereço SÓ DELE (host novo, masterUrl em localstorage). Quem veio da
    // versão antiga para atualizaava o THE HIVE no 93 e ficava parada, sem avisar. Aqui
    // descobrimos onde o THE HIVE mora HOJE e mandamos o navegador para lá, uma vez só.
    private async Task MigrarParaHiveAsync()
    {
        try
        {
            var json = await Http.GetStringAsync($"{BaseUrl}/api/apps/config?platform=windows");
            using var doc = JsonDocument.Parse(json);
            var raiz = doc.RootElement;
            if (raiz.TryGetProperty("ok", out var ok) && ok.GetBoolean()
                && raiz.TryGetProperty("master_url", out var master)
                && MesmaOrigemSegura(master.GetString(), out var onde) && onde != masterUrl)
            {
                masterUrl = onde;
                webView.CoreWebView2?.Navigate(onde);
            }
        }
        catch { /* sem config: segue na origem que o chamador já abriu */ }
    }

    // Em queda, não fecha. Vigia em silêncio até o VPS com a Case voltar,
    // e então reabre no mesmo lugar, pronto para uso.
    private void EntrarModoReconexao()
    {
        if (semConexao || reconexaoTimer.Enabled) return;
        semConexao = true;
        status.Invoke(() =>
        {
            status.Text = "Sem conexão com a central. Tentando o endereço reserva...";
            status.BackColor = Color.OrangeRed;
        });
        reconexaoTimer = new System.Windows.Forms.Timer { Interval = 10000 };
        reconexaoTimer.Tick += async (_, _) =>
        {
            if (!semConexao) { reconexaoTimer?.Stop(); return; }
            try
            {
                using var r = await Http.GetAsync($"{BaseUrl}/health");
                if (r.IsSuccessStatusCode)
                {
                    semConexao = false;
                    reconexaoTimer?.Stop();
                    Registro.Escrever("conexao voltou");
                    CheckUpdate();
                    webView.CoreWebView2?.Navigate(masterUrl);
                }
            }
            catch { /* segue tentando */ }
        };
        reconexaoTimer.Start();
    }

    // Sem internet neste computador: avisa no rodapé e segue tentando sozinho.
    private void MostrarSemConexao()
    {
        semConexao = true;
        Registro.Escrever("sem internet; tentando de novo sozinho");
        AvisarNoRodape("Sem internet neste computador. O NorsaRix tenta de novo sozinho.");
        reconexaoTimer.Stop();
        reconexaoTimer.Start();
    }

    // A rede voltou: só reabre o painel depois de duas respostas seguidas dele.
    private async Task VerificarVolta()
    {
        volta?.Stop();
        try
        {
            using var r = await Http.GetAsync($"{BaseUrl}/health");
            confirmacoesDeVolta = r.IsSuccessStatusCode ? confirmacoesDeVolta + 1 : 0;
        }
        catch { confirmacoesDeVolta = 0; }
        if (confirmacoesDeVolta < 2) { volta?.Start(); return; }
        semConexao = false;
        Registro.Escrever("painel voltou");
        webView.CoreWebView2?.Navigate(masterUrl);
    }

    // A internet está aí, o painel é que não respondia: uma conferência e, voltando, reabre.
    private async Task ReconectarPainel()
    {
        try
        {
            using var r = await Http.GetAsync($"{BaseUrl}/health");
            if (!r.IsSuccessStatusCode) return;
            reconexaoTimer.Stop();
            Registro.Escrever("painel respondeu de novo");
            webView.CoreWebView2?.Navigate(masterUrl);
        }
        catch { /* o reconexaoTimer segue tentando */ }
    }

    // Para o mini terminal e esquece o endereço: a próxima configuração pode abrir de novo.
    private void PararPreview(string motivo)
    {
        terminalTimer.Stop();
        if (miniTerminalUrl.Length == 0) return;
        Registro.Escrever("mini terminal parado (" + motivo + ") depois de "
            + (int)(DateTime.UtcNow - miniTerminalCriadoEm).TotalSeconds + " s");
        miniTerminalUrl = "";
    }
}
