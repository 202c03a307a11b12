namespace RenvoNor;

/// <summary>O log do programa, uma linha por acontecimento, na pasta de dados.</summary>
internal static class Registro
{
    private static readonly object trava = new();

    public static void Escrever(string texto)
    {
        // As threads das impressoras também escrevem; o log nunca derruba quem chamou.
        try
        {
            lock (trava)
                File.AppendAllText(Path.Combine(Pastas.Raiz, "registro.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + texto + Environment.NewLine);
        }
        catch { }
    }

    public static void Diagnostico(string titulo, string texto) => Escrever("[diagnostico] " + titulo + ": " + texto);
}
