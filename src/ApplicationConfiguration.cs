namespace RenvoNor;

/// <summary>O que o SDK do .NET 6+ gera para o WinForms; no net48 é escrito aqui.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
