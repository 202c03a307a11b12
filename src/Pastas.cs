namespace RenvoNor;

/// <summary>A pasta de dados do programa, criada quando é lida.</summary>
internal static class Pastas
{
    public static string Raiz
    {
        get
        {
            var pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorsaRix");
            Directory.CreateDirectory(pasta);
            return pasta;
        }
    }
}
