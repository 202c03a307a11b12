namespace RenvoNor;

/// <summary>A chave deste aparelho, entregue pelo painel; "" quando não há.</summary>
internal static class Chave
{
    private static string Arquivo => Path.Combine(Pastas.Raiz, "chave-do-aparelho.txt");

    public static string Ler()
    {
        try { return File.Exists(Arquivo) ? File.ReadAllText(Arquivo).Trim() : ""; }
        catch { return ""; }
    }

    // Gravar("") esquece a chave.
    public static void Gravar(string token)
    {
        try
        {
            if (string.IsNullOrEmpty(token)) File.Delete(Arquivo);
            else File.WriteAllText(Arquivo, token);
        }
        catch (Exception ex) { Registro.Escrever("chave do aparelho nao gravada: " + ex.Message); }
    }
}
