/*
 * Lists the printers Windows knows, adds the paired Bluetooth ones, reports a one-word status for
 * a printer, and sends a receipt to it as raw ESC/POS bytes through the winspool API. Listar and
 * Estado both read PRINTER_INFO_2 records through Enumerar, which calls EnumPrintersW twice: once
 * to learn the buffer size, then to fill it. Imprimir opens the printer, starts a RAW document and
 * a page, writes the bytes and closes each level in reverse order. Names with the Bluetooth suffix
 * skip winspool in both Imprimir and Estado.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace RenvoNor;

/// <summary>Uma impressora como o Windows (ou o pareamento Bluetooth) a lista.</summary>
internal sealed class ImpressoraInfo
{
    public string Nome { get; init; } = "";
    public string Driver { get; init; } = "";
    public string Porta { get; init; } = "";
    public bool Padrao { get; init; }
}

/// <summary>
/// A fila de impressão do Windows (winspool): lista as impressoras e manda a nota crua,
/// em ESC/POS, para a térmica. Nome terminado em " (Bluetooth)" vai pela porta serial.
/// </summary>
internal static class ImpressoraWindows
{
    private const uint PRINTER_ENUM_LOCAL = 2, PRINTER_ENUM_CONNECTIONS = 4;

    public static List<ImpressoraInfo> Listar()
    {
        var padrao = NomeDaPadrao();
        // The default is matched by case-insensitive name; when there is no default, NomeDaPadrao
        // gives "" and every entry gets Padrao false.
        var lista = Enumerar().Select(p => new ImpressoraInfo
        {
            Nome = p.pPrinterName ?? "", Driver = p.pDriverName ?? "", Porta = p.pPortName ?? "",
            Padrao = string.Equals(p.pPrinterName, padrao, StringComparison.OrdinalIgnoreCase)
        }).ToList();
        lista.AddRange(ImpressoraBluetooth.Listar(lista.Select(i => i.Porta)));
        return lista;
    }

    public static void Imprimir(string nome, string texto, string documento)
    {
        if (nome.EndsWith(ImpressoraBluetooth.Sufixo, StringComparison.OrdinalIgnoreCase))
        {
            // When Porta finds no port for the name, an empty port is passed on rather than
            // stopping here.
            ImpressoraBluetooth.Imprimir(nome, ImpressoraBluetooth.Porta(nome) ?? "", texto);
            return;
        }
        var bytes = BytesDaNota(texto);
        if (!OpenPrinterW(nome, out var h, IntPtr.Zero)) throw Falha(nome);
        try
        {
            var doc = new DOC_INFO_1 { pDocName = documento, pDatatype = "RAW" };
            if (StartDocPrinterW(h, 1, ref doc) == 0) throw Falha(nome);
            try
            {
                if (!StartPagePrinter(h)) throw Falha(nome);
                // A short write, where fewer bytes are accepted than sent, also counts as a
                // failure.
                var ok = WritePrinter(h, bytes, bytes.Length, out var escritos) && escritos == bytes.Length;
                // The exception is built before EndPagePrinter because Falha reads the last Win32
                // error when it is created, and the next call could overwrite it. The page is
                // still ended before the throw.
                var erro = ok ? null : Falha(nome);
                EndPagePrinter(h);
                if (erro != null) throw erro;
            }
            finally { EndDocPrinter(h); }
        }
        finally { ClosePrinter(h); }
    }

    /// <summary>
    /// Call this right after the winspool call that failed, since the error code is read at that
    /// moment.
    /// </summary>
    private static InvalidOperationException Falha(string nome) =>
        new("Não consegui imprimir na impressora " + nome + " (erro do Windows " + Marshal.GetLastWin32Error() + "). Confira se ela está ligada e instalada no Windows.");

    /// <summary>Uma palavra curta para a situação da impressora, que vai no ping ao painel.</summary>
    public static string Estado(string nome)
    {
        if (nome.EndsWith(ImpressoraBluetooth.Sufixo, StringComparison.OrdinalIgnoreCase))
            return ImpressoraBluetooth.Porta(nome) is string porta ? "Bluetooth " + porta : "não encontrada";
        foreach (var p in Enumerar())
        {
            if (!string.Equals(p.pPrinterName, nome, StringComparison.OrdinalIgnoreCase)) continue;
            // Status e Attributes do PRINTER_INFO_2: bits do winspool.
            if ((p.Status & 0x80) != 0 || (p.Attributes & 0x400) != 0) return "desligada";
            if ((p.Status & 0x10) != 0) return "sem papel";
            if ((p.Status & 0x1) != 0) return "pausada";
            if ((p.Status & 0x2) != 0) return "com erro";
            return "pronta";
        }
        return "não encontrada";
    }

    /// <summary>A nota em ESC/POS: inicia, página de código 850, o texto, avança e corta.</summary>
    public static byte[] BytesDaNota(string texto)
    {
        var bytes = new List<byte> { 0x1B, 0x40, 0x1B, 0x74, 2 };
        // A null text prints an empty body that is still fed and cut. Characters missing from code
        // page 850 come out as the encoder's replacement character.
        bytes.AddRange(Encoding.GetEncoding(850).GetBytes(texto ?? ""));
        bytes.AddRange(new byte[] { (byte)'\n', (byte)'\n', (byte)'\n', (byte)'\n', 0x1D, 0x56, 0 });
        return bytes.ToArray();
    }

    private static List<PRINTER_INFO_2> Enumerar()
    {
        var lista = new List<PRINTER_INFO_2>();
        const uint flags = PRINTER_ENUM_LOCAL | PRINTER_ENUM_CONNECTIONS;
        // This first call passes no buffer and only reports the size needed in precisa; its false
        // return is expected and ignored. If there are no printers, precisa stays 0 and the list
        // is empty.
        EnumPrintersW(flags, null, 2, IntPtr.Zero, 0, out var precisa, out _);
        if (precisa == 0) return lista;
        var buffer = Marshal.AllocHGlobal((int)precisa);
        try
        {
            // If the printers change between the two calls and the buffer becomes too small, this
            // call fails and the list comes back empty.
            if (!EnumPrintersW(flags, null, 2, buffer, precisa, out _, out var quantas)) return lista;
            var tamanho = Marshal.SizeOf<PRINTER_INFO_2>();
            // The records sit back to back at the start of the buffer. PtrToStructure copies their
            // strings into managed strings, so the buffer can be freed afterwards.
            for (var i = 0; i < quantas; i++)
                lista.Add(Marshal.PtrToStructure<PRINTER_INFO_2>(buffer + i * tamanho));
        }
        finally { Marshal.FreeHGlobal(buffer); }
        return lista;
    }

    private static string NomeDaPadrao()
    {
        uint tamanho = 0;
        // This call also only asks for the size, counted in characters. With no default printer
        // the size stays 0.
        GetDefaultPrinterW(null, ref tamanho);
        if (tamanho == 0) return "";
        var nome = new StringBuilder((int)tamanho);
        return GetDefaultPrinterW(nome, ref tamanho) ? nome.ToString() : "";
    }

    /// <summary>
    /// Fields must follow the native layout in this exact order, because the marshaller reads them
    /// one after another.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PRINTER_INFO_2
    {
        public string? pServerName, pPrinterName, pShareName, pPortName, pDriverName, pComment, pLocation;
        public IntPtr pDevMode;
        public string? pSepFile, pPrintProcessor, pDatatype, pParameters;
        public IntPtr pSecurityDescriptor;
        public uint Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
    }

    /// <summary>
    /// pOutputFile is left null so the job goes to the printer's port, and the RAW datatype makes
    /// the spooler pass the bytes on unchanged.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DOC_INFO_1
    {
        public string pDocName;
        public string? pOutputFile;
        public string pDatatype;
    }

    /// <summary>
    /// SetLastError = true is what lets Falha read a meaningful Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool EnumPrintersW(uint flags, string? nome, uint nivel, IntPtr buffer, uint tamanho, out uint precisa, out uint quantas);
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetDefaultPrinterW(StringBuilder? nome, ref uint tamanho);
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinterW(string nome, out IntPtr h, IntPtr padrao);
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDocPrinterW(IntPtr h, int nivel, ref DOC_INFO_1 doc);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool StartPagePrinter(IntPtr h);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool WritePrinter(IntPtr h, byte[] dados, int tamanho, out int escritos);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool EndPagePrinter(IntPtr h);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool EndDocPrinter(IntPtr h);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool ClosePrinter(IntPtr h);
}
