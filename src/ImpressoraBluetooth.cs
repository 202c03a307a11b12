using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace RenvoNor;

// Impressora térmica pareada por Bluetooth (Serial Port Profile).
// O Windows não lista assim na Impressão, mas ela aparece como COM no registro. Achamos pelo
// serviço SPP do pareamento, tentamos pela porta COM (a que funciona quando o Windows aceita) e,
// se não der, conectamos pelo endereço direto pelo próprio driver Bluetooth — soluciona os dois casos.
internal static class ImpressoraBluetooth
{
    private const string SPP = "{00001101-0000-1000-8000-00805f9b34fb}";
    public const string Sufixo = " (Bluetooth)";
    private static readonly object trava = new();
    private static Dictionary<string, (string Porta, string Endereco)> conhecidas = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, Thread> portaPresa = new(StringComparer.OrdinalIgnoreCase);

    public static List<ImpressoraInfo> Listar(IEnumerable<string> portasDeImpressorasDoWindows)
    {
        var lista = new List<ImpressoraInfo>();
        var novas = new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase);
        // Names such as "COM3:" and " COM3" both become "COM3", so they match PortName from the
        // registry.
        var doWindows = new HashSet<string>(portasDeImpressorasDoWindows.Select(p => (p ?? "").Trim().TrimEnd(':')), StringComparer.OrdinalIgnoreCase);
        try
        {
            // Os pareamentos de impressora ficam no registro do BTHENUM; a porta COM está em Device Parameters.
            var ativas = PortasAtivas();
            using var enumBth = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\BTHENUM");
            if (enumBth != null)
                foreach (var familia in enumBth.GetSubKeyNames())
                {
                    if (!familia.StartsWith(SPP, StringComparison.OrdinalIgnoreCase)) continue;
                    using var fam = enumBth.OpenSubKey(familia);
                    if (fam == null) continue;
                    foreach (var aparelho in fam.GetSubKeyNames())
                    {
                        // This takes the 12 hex digits between '&' and '_' in the device key name
                        // as the Bluetooth address. Keys without that pattern are skipped.
                        var m = System.Text.RegularExpressions.Regex.Match(aparelho, "&([0-9A-Fa-f]{12})_");
                        // Endereço todo zero é um aparelho que não existe — esse não entra.
                        if (!m.Success || m.Groups[1].Value.Trim('0').Length == 0) continue;
                        using var prop = fam.OpenSubKey(aparelho + @"\Device Parameters");
                        var port = ((prop?.GetValue("PortName") as string) ?? "").Trim();
                        // Sem porta, porta não aberta ou já oferecida pelo driver normal: não é a impressora.
                        if (port.Length == 0 || !ativas.Contains(port) || doWindows.Contains(port)) continue;
                        var endereco = m.Groups[1].Value.ToLowerInvariant();
                        var nomeBruto = NomeDoPareamento(endereco);
                        // Pareamento que o Windows removeu - entrada velha que não é mais dispositivo nenhum.
                        if (nomeBruto == null) continue;
                        var nome = (nomeBruto.Length > 0 ? nomeBruto : "Impressora " + port) + Sufixo;
                        // Two pairings can share a name. The first one found keeps the name and
                        // the later ones are left out.
                        if (novas.ContainsKey(nome)) continue;
                        novas[nome] = (port, endereco);
                        lista.Add(new ImpressoraInfo { Nome = nome, Driver = "Bluetooth", Porta = port });
                    }
                }
        }
        catch (Exception e)
        {
            Registro.Escrever("impressoras Bluetooth: " + e.Message);
        }
        // The whole map is swapped at once under the lock, so Achar always sees a complete scan.
        // Printers that disappeared drop out instead of lingering.
        lock (trava) conhecidas = novas;
        return lista;
    }

    private static (string Porta, string Endereco)? Achar(string nome)
    {
        if (string.IsNullOrEmpty(nome) || !nome.EndsWith(Sufixo, StringComparison.OrdinalIgnoreCase)) return null;
        lock (trava) if (conhecidas.TryGetValue(nome, out var v)) return v;
        // The name is not cached, so the scan runs again. An empty Windows list means no port is
        // excluded because a normal printer already uses it.
        Listar(Array.Empty<string>());
        lock (trava) return conhecidas.TryGetValue(nome, out var v2) ? v2 : null;
    }

    // A porta da impressora, achada pelo nome.
    public static string? Porta(string nome) => Achar(nome)?.Porta;

    public static void Imprimir(string nome, string porta, string texto)
    {
        var achado = Achar(nome);
        var endereco = achado?.Endereco ?? "";
        // The port recorded during the scan takes precedence over the one the caller passed. The
        // caller's port is used only when the name is unknown.
        if (achado != null) porta = achado.Value.Porta;
        var bytes = ImpressoraWindows.BytesDaNota(texto);
        var cliente = nome.EndsWith(Sufixo, StringComparison.OrdinalIgnoreCase) ? nome[..^Sufixo.Length] : nome;
        // Uma nota anterior ainda presa na porta: nem tenta por ela.
        var ocupada = false;
        lock (portaPresa)
            if (portaPresa.TryGetValue(porta, out var presa))
            {
                // A thread that has finished no longer holds the port, so its entry is dropped and
                // the port is tried again.
                if (presa.IsAlive) ocupada = true;
                else portaPresa.Remove(porta);
            }
        string falhaPorta;
        if (!ocupada)
        {
            // The 35 s limit covers the 800 ms retry, the 15 s write timeout per chunk and the 400
            // ms close pause. The limit can still expire on long notes that are written slowly.
            var (portaNoTempo, viaPorta, falha) = ComLimite("porta " + porta, 35000, enviado => EnviarPelaPorta(porta, bytes, enviado));
            if (portaNoTempo) return;
            // Pela porta enviou, mas o Windows demorou para fechar.
            if (viaPorta) { Registro.Escrever("Bluetooth " + cliente + ": nota enviada pela " + porta + ", mas o Windows demorou para fechar a porta - seguindo"); return; }
            falhaPorta = falha;
        }
        else falhaPorta = "a porta " + porta + " ainda está ocupada pela nota anterior";
        // A porta do Windows não serviu: conecta pelo endereço do pareamento, direto pelo driver Bluetooth.
        if (endereco.Length > 0)
        {
            var (diretoNoTempo, viaDireto, falhaDireto) = ComLimite("conexão direta", 30000, enviado => EnviarPeloEndereco(endereco, bytes, enviado));
            // The direct connection finished or wrote every byte. The failed port attempt is
            // logged only as the reason for the fallback.
            if (diretoNoTempo || viaDireto) { Registro.Escrever("Bluetooth " + cliente + ": impressa pela conexão direta (" + falhaPorta + ")"); return; }
            throw new InvalidOperationException("Não conectou na impressora Bluetooth " + cliente + ". Confira se ela está ligada, perto do computador e sem outro celular conectado nela. (" + falhaPorta + "; conexão direta: " + falhaDireto + ")");
        }
        throw new InvalidOperationException("Não conectou na impressora Bluetooth " + cliente + " (" + porta + "). Confira se ela está ligada, perto do computador e sem outro celular conectado nela. (" + falhaPorta + ")");
    }

    // Uma tentativa gruda se a impressora não aceita - então o envio roda em thread própria com limite de tempo.
    private static (bool NoTempo, bool Enviado, string Falha) ComLimite(string caminho, int limiteMs, Action<Action> envio)
    {
        var tudoEnviado = 0;
        Exception? falha = null;
        var t = new Thread(() => { try { envio(() => Interlocked.Exchange(ref tudoEnviado, 1)); } catch (Exception e) { falha = e; } }) { IsBackground = true, Name = "NorsaRix Bluetooth" };
        t.Start();
        // The first flag is true only when the send finished inside the limit without throwing. On
        // that path the second flag is always false, so callers check the first flag before the
        // second.
        if (t.Join(limiteMs)) return falha == null ? (true, false, "") : (false, false, falha.Message);
        // Enforcou e a thread segue presa segurando a porta - anota, para a próxima nota esperar ela terminar.
        if (caminho.StartsWith("porta "))
            lock (portaPresa) portaPresa[caminho[6..]] = t;
        // The limit ran out, but every chunk had already been written. The note counts as sent
        // even though the thread is still inside the close or the final pause.
        if (Volatile.Read(ref tudoEnviado) == 1) return (false, true, "");
        return (false, false, caminho + " sem resposta em " + (limiteMs / 1000) + " s");
    }

    private static void EnviarPelaPorta(string porta, byte[] bytes, Action avisarEnviado)
    {
        // Na primeira tentativa o Windows às vezes responde "Acesso negado" por alguns segundos logo
        // depois do pareamento (o serviço ainda está subindo) - aguarda e insiste em vez de desistir.
        SafeFileHandle? h = null;
        int ultimoErro = 0;
        for (int t = 0; t < 2; t++)
        {
            // Share mode 0 opens the port exclusively. Another program holding it makes the open
            // fail, and then it is retried once after 800 ms.
            h = CreateFile(@"\\.\" + porta, GENERIC_WRITE, 0, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
            if (!h.IsInvalid) break;
            ultimoErro = Marshal.GetLastWin32Error();
            h.Dispose(); h = null;
            if (t == 0) Thread.Sleep(800);
        }
        // After two failed opens h is null, and the error reported comes from the second attempt.
        if (h == null) throw new InvalidOperationException("porta " + porta + " não abriu (código " + ultimoErro + ")");
        try
        {
            // Timeout de gravação: em 15 s sem aceitar, falha em vez de travar a nota para sempre.
            var to = new COMMTIMEOUTS { WriteTotalTimeoutConstant = 15000, WriteTotalTimeoutMultiplier = 2 };
            SetCommTimeouts(h, ref to);
            // The data goes in 512-byte chunks with a 30 ms pause between them, so the printer's
            // small buffer is not flooded. For example, 1300 bytes go as 512, 512 and 276.
            for (int i = 0; i < bytes.Length; i += 512)
            {
                var b = new byte[Math.Min(512, bytes.Length - i)];
                Buffer.BlockCopy(bytes, i, b, 0, b.Length);
                // A partial write counts as a failure too, because the rest of the chunk would be
                // lost.
                if (!WriteFile(h, b, b.Length, out var w, IntPtr.Zero) || w != b.Length)
                    throw new InvalidOperationException("a impressora parou de receber pela " + porta + " (código " + Marshal.GetLastWin32Error() + ")");
                Thread.Sleep(30);
            }
            // The signal comes before the 400 ms pause and the close. A timeout after this point
            // still counts as sent.
            avisarEnviado();
            Thread.Sleep(400);
        }
        finally { h.Dispose(); }
    }

    // Plano B: conversa direto pela pilha Bluetooth do Windows, pelo endereço do pareamento — não
    // depende de porta COM nenhuma, então funciona mesmo quando a porta sumiu da pasta Portas.
    private static readonly Guid SPP_GUID = new("00001101-0000-1000-8000-00805f9b34fb");

    private static void EnviarPeloEndereco(string endereco, byte[] bytes, Action avisarEnviado)
    {
        var wsa = new byte[512];
        // 0x202 asks for Winsock 2.2. A second WSAStartup in the same process only increments the
        // usage count.
        WSAStartup(0x202, wsa);
        var s = socket(AF_BTH, SOCK_STREAM, BTHPROTO_RFCOMM);
        if (s == new IntPtr(-1)) throw new InvalidOperationException("Bluetooth do Windows indisponível (código " + WSAGetLastError() + ")");
        try
        {
            // The address is read as hex, for example "001122aabbcc" becomes 0x001122AABBCC. Port
            // 0 together with the service GUID lets the Bluetooth stack look up the RFCOMM channel
            // itself.
            var addr = new SOCKADDR_BTH { addressFamily = AF_BTH, btAddr = Convert.ToUInt64(endereco, 16), serviceClassId = SPP_GUID, port = 0 };
            if (connect(s, ref addr, Marshal.SizeOf<SOCKADDR_BTH>()) != 0)
                throw new InvalidOperationException("não conectou (código " + WSAGetLastError() + ")");
            for (int i = 0; i < bytes.Length; i += 512)
            {
                var b = new byte[Math.Min(512, bytes.Length - i)];
                Buffer.BlockCopy(bytes, i, b, 0, b.Length);
                // send can accept fewer bytes than asked for. That also counts as a failure here,
                // the same as on the COM path.
                if (send(s, b, b.Length, 0) != b.Length)
                    throw new InvalidOperationException("a impressora parou de receber (código " + WSAGetLastError() + ")");
                Thread.Sleep(30);
            }
            avisarEnviado();
            Thread.Sleep(400);
        }
        finally { closesocket(s); }
    }

    // Portas COM ativas (a pasta Portas do Windows) — o BTHENUM lista interfaces até sem driver.
    private static HashSet<string> PortasAtivas()
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM");
            if (k != null)
                foreach (var n in k.GetValueNames())
                {
                    // Values under SERIALCOMM are the port names, such as "COM5". The value names
                    // are device paths and are not used.
                    var p = ((k.GetValue(n) as string) ?? "").Trim();
                    if (p.Length > 0) set.Add(p);
                }
        }
        catch { }
        return set;
    }

    private static string? NomeDoPareamento(string endereco)
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\BTHPORT\Parameters\Devices\" + endereco);
            // null = o Windows removeu o pareamento; "" = o aparelho não se identificou.
            if (k == null) return null;
            // Name is stored as binary, zero-padded UTF-8. A missing or non-binary value gives "",
            // and the caller then names the printer after its port.
            return k.GetValue("Name") is byte[] b ? Encoding.UTF8.GetString(b).TrimEnd('\0').Trim() : "";
        }
        catch { return ""; }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct COMMTIMEOUTS
    {
        public uint ReadIntervalTimeout, ReadTotalTimeoutMultiplier, ReadTotalTimeoutConstant;
        public uint WriteTotalTimeoutMultiplier, WriteTotalTimeoutConstant;
    }

    private const uint GENERIC_WRITE = 0x40000000, OPEN_EXISTING = 3;
    private const int AF_BTH = 32, SOCK_STREAM = 1, BTHPROTO_RFCOMM = 3;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string nome, uint acesso, uint compartilhar, nint seguranca, uint criacao, uint flags, nint modelo);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetCommTimeouts(SafeFileHandle h, ref COMMTIMEOUTS t);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool WriteFile(SafeFileHandle h, byte[] buffer, int bytes, out int escritos, nint overlapped);

    [DllImport("ws2_32.dll", SetLastError = true)] private static extern int WSAStartup(ushort versao, byte[] dados);
    [DllImport("ws2_32.dll", SetLastError = true)] private static extern IntPtr socket(int af, int tipo, int protocolo);
    [DllImport("ws2_32.dll", SetLastError = true)] private static extern int connect(IntPtr s, ref SOCKADDR_BTH endereco, int tamanho);
    [DllImport("ws2_32.dll", SetLastError = true)] private static extern int send(IntPtr s, byte[] buffer, int tamanho, int flags);
    [DllImport("ws2_32.dll", SetLastError = true)] private static extern int closesocket(IntPtr s);
    [DllImport("ws2_32.dll")] private static extern int WSAGetLastError();

    /// <summary>
    /// Pack = 1 keeps the 2 + 8 + 16 + 4 = 30-byte layout Winsock expects for this address. Natural
    /// alignment would add padding after addressFamily.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct SOCKADDR_BTH
    {
        public ushort addressFamily;
        public ulong btAddr;
        public Guid serviceClassId;
        public uint port;
    }
}
