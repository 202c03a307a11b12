// Substitui o instalador real do NorsaRix (um setup de Windows): só anota que rodou e com quê.
using System;
using System.IO;

static class Instalador
{
    static int Main(string[] args)
    {
        var registro = Environment.GetEnvironmentVariable("INSTALADOR_REGISTRO");
        if (string.IsNullOrEmpty(registro)) registro = Path.Combine(Path.GetTempPath(), "instalador-rodou.txt");
        File.AppendAllText(registro, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " "
            + typeof(Instalador).Assembly.Location + " " + string.Join(" ", args) + Environment.NewLine);
        return 0;
    }
}
