namespace RenvoNor;

/// <summary>
/// As notas que já saíram neste computador, guardadas em arquivo para que reabrir o
/// programa não reimprima. Só as últimas ficam.
/// </summary>
internal static class NotasImpressas
{
    private const int Limite = 500;
    private static readonly object trava = new();
    private static string Arquivo => Path.Combine(Pastas.Raiz, "notas-impressas.txt");

    private static List<string> Ler() =>
        File.Exists(Arquivo) ? File.ReadAllLines(Arquivo).Where(l => l.Length > 0).ToList() : new List<string>();

    public static bool JaSaiu(long id)
    {
        try { lock (trava) return Ler().Contains(id.ToString()); }
        catch { return false; }
    }

    public static void Marcar(long id)
    {
        try
        {
            lock (trava)
            {
                var ids = Ler();
                ids.Add(id.ToString());
                File.WriteAllLines(Arquivo, ids.Skip(Math.Max(0, ids.Count - Limite)));
            }
        }
        catch (Exception ex) { Registro.Escrever("nota " + id + " nao marcada como impressa: " + ex.Message); }
    }
}
