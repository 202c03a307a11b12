using System.Runtime.InteropServices;

namespace RenvoNor;

/// <summary>Entrada do WinForms, com auditoria de erro e o mutex.</summary>
internal static class Program
{
    public static Mutex? Unico;

    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hWnd);

    /// <summary>Solta o mutex e abre uma instância limpa. Isto que faz o update,
    /// a cada arquivo que a troca grava e a cada reparo, valer de fato.</summary>
    public static void Reabrir()
    {
        // Releasing throws if this thread does not own the mutex, for example when it was never
        // acquired. The exception is ignored so the relaunch still happens.
        try { Unico?.ReleaseMutex(); } catch { }
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = Application.ExecutablePath,
                Arguments = "--bandeja --reiniciado",
                UseShellExecute = true
            });
        }
        catch { }
    }

    [STAThread]
    static void Main()
    {
        Unico = new Mutex(true, @"Local\NorsaRix-Painel", out bool novo);
        // a instância que está pelo update solta o mutex antes de subir a nova,
        // mas o aviso do Windows chega alguns milissegundos atrasado. Espera o
        // aviso antes de desistir; sem isso o update acaba e nada volta a abrir
        if (!novo && Environment.GetCommandLineArgs().Contains("--reiniciado"))
        {
            // Waits up to 8 seconds for the closing instance to release. An
            // AbandonedMutexException still hands ownership to this thread, so it counts as
            // acquired.
            try { novo = Unico.WaitOne(8000); }
            catch (AbandonedMutexException) { novo = true; }
        }

        if (!novo)
        {
            // já estava rodando: avisa a de cima mesmo que esteja no Windows ao
            // lado da janela (esconde por AF, tela com simulador) e para
            try
            {
                // The running instance listens on this named event and shows its own window. When
                // the event exists, signalling it is enough and this launch ends.
                using var ev = EventWaitHandle.OpenExisting(@"Local\NorsaRix-Mostrar");
                ev.Set();
                return;
            }
            catch { }
            try
            {
                var atual = System.Diagnostics.Process.GetCurrentProcess();
                // Used only when the event cannot be opened. It looks for another process with the
                // same name that has a main window.
                var outro = System.Diagnostics.Process.GetProcessesByName(atual.ProcessName)
                    .FirstOrDefault(p => p.Id != atual.Id && p.MainWindowHandle != IntPtr.Zero);
                if (outro != null)
                {
                    // 9 restores a minimized window, and 5 shows it in its current size and
                    // position.
                    ShowWindow(outro.MainWindowHandle, IsIconic(outro.MainWindowHandle) ? 9 : 5);
                    SetForegroundWindow(outro.MainWindowHandle);
                }
            }
            catch { }
            return;
        }

        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => Registro.Escrever("erro na tela: " + e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // se caiu por dentro de uma troca, a troca desarma e o próximo start
            // sobe o que está salvo; não adianta reabrir o que quebrou agora
            Registro.Escrever("erro grave, reabrindo: " + e.ExceptionObject);
            Reabrir();
        };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
        { Registro.Escrever("tarefa: " + e.Exception.Message); e.SetObserved(); };
        ApplicationConfiguration.Initialize();

        // a tela de abertura: logo de frente para o cliente e já com a
        // checagem de versão rodando em fundo. Se pedir update, não chega a
        // montar a janela principal nem o WebView: fecha e entrega o comando
        // à troca.
        if (!Environment.GetCommandLineArgs().Contains("--reiniciado"))
        {
            Abertura.Resultado fim;
            using (var abertura = new Abertura(MainForm.BaseUrl, MainForm.CurrentVersion))
            {
                Application.Run(abertura);
                fim = abertura.Fim;
            }
            if (fim != Abertura.Resultado.Abrir)
            {
                Registro.Escrever(fim == Abertura.Resultado.Sair ? "abertura: fechado pelo X"
                    : "abertura: saindo para atualizar");
                // The mutex is released before leaving, so whatever starts next can take it right
                // away.
                try { Unico?.ReleaseMutex(); } catch { }
                return;
            }
        }

        var janela = new MainForm();

        // uma segunda abertura só manda este aviso; a janela volta na hora, de
        // onde o Windows ao lado a tenha deixado (AF, tela com simulador)
        var aparecer = new EventWaitHandle(false, EventResetMode.AutoReset,
            @"Local\NorsaRix-Mostrar");
        new Thread(() =>
        {
            while (true)
            {
                // AutoReset lets each Set wake exactly one wait. The loop runs for the life of the
                // process, and the background thread does not keep it alive.
                aparecer.WaitOne();
                // The wake happens on a worker thread, so MostrarJanela is marshalled onto the UI
                // thread. Failures are ignored, for example when the window handle does not exist
                // yet or has been destroyed.
                try { janela.BeginInvoke(janela.MostrarJanela); } catch { }
            }
        }) { IsBackground = true }.Start();

        Application.Run(janela);
    }
}
