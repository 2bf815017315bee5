/*
 * Tests ClientTcp against a loopback TcpListener that stands in for the turnstile. The test writes
 * framed packets to the accepted stream, and the client reports each complete message or
 * connection event through a callback that queues strings in Recebidos.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ControladorCatracaEvo.Tests;

public class ClientTcpTests
{
    /// <summary>
    /// Builds a frame: byte 2, length low and high bytes, ASCII data, an XOR checksum over both
    /// length bytes and every data byte, then byte 3. For "x" the result is 2, 1, 0, 0x78, 0x79, 3.
    /// Empty data makes Aggregate throw.
    /// </summary>
    private static byte[] Pacote(string dados)
    {
        var bytes = Encoding.ASCII.GetBytes(dados);
        var p = new List<byte> { 2, (byte)(bytes.Length % 256), (byte)(bytes.Length / 256) };
        p.AddRange(bytes);
        p.Add((byte)bytes.Aggregate((byte)(p[1] ^ p[2]), (x, b) => (byte)(x ^ b)));
        p.Add(3);
        return p.ToArray();
    }

    private sealed class Par : IDisposable
    {
        public readonly TcpListener Escuta = new(IPAddress.Loopback, 0);
        public readonly ConcurrentQueue<string> Recebidos = new();
        public readonly ClientTcp Cliente;
        public NetworkStream Lado;

        /// <summary>
        /// The constructor returns only after AcceptTcpClient has taken the client's connection, so
        /// Lado is always usable in the tests.
        /// </summary>
        public Par()
        {
            Escuta.Start();
            Cliente = new ClientTcp("127.0.0.1", ((IPEndPoint)Escuta.LocalEndpoint).Port, "0.0.0.0", Recebidos.Enqueue, new ConfigData());
            Cliente.Iniciar();
            Aceitar();
        }

        public void Aceitar() => Lado = Escuta.AcceptTcpClient().GetStream();

        /// <summary>
        /// Succeeds once every expected string is in the queue in any order, and prints the queue
        /// when time runs out.
        /// </summary>
        public void Esperar(params string[] esperados) =>
            Ambiente.Ate(() => esperados.All(Recebidos.Contains), string.Join(", ", esperados), 15, () => string.Join("\n", Recebidos));

        public void Dispose() { Cliente.Parar(); Escuta.Stop(); }
    }

    [Fact]
    public void Pacotes_juntos_ou_partidos_chegam_inteiros_uma_vez()
    {
        using var par = new Par();
        // Two frames go in one write, and the third is split after its first six bytes with a
        // pause in between. The exact sequence asserted below shows each message arrives whole,
        // once and in order, after the single connect event.
        par.Lado.Write(Pacote("01+RQ+000+C]2").Concat(Pacote("01+EC+000+0")).ToArray());
        var partido = Pacote("01+RQ+000+R]7");
        par.Lado.Write(partido, 0, 6);
        par.Lado.Flush();
        Thread.Sleep(300);
        par.Lado.Write(partido, 6, partido.Length - 6);
        par.Esperar("01+RQ+000+C]2", "01+EC+000+0", "01+RQ+000+R]7");
        Assert.Equal(new[] { "SYS_RECONECTADO", "01+RQ+000+C]2", "01+EC+000+0", "01+RQ+000+R]7" }, par.Recebidos);
    }

    [Fact]
    public void Pacote_corrompido_com_giro_vira_fragmento_orfao()
    {
        using var par = new Par();
        var ruim = Pacote("01+REON+000+81]123]14/12/2026 10:00:00]2]");
        // The second-to-last byte is the checksum, so flipping it invalidates the frame. The
        // client reports an orphan fragment carrying the 123 field instead of passing on the REON
        // text, and it still reads the next frame.
        ruim[^2] ^= 0xFF;
        par.Lado.Write(ruim.Concat(Pacote("01+EC+000+0")).ToArray());
        par.Esperar("SYS_FRAGMENTO_ORFAO]123", "01+EC+000+0");
        Assert.DoesNotContain(par.Recebidos, r => r.Contains("REON"));
    }

    [Fact]
    public async Task Queda_avisa_desconectado_e_a_volta_reconecta_e_envia()
    {
        using var par = new Par();
        par.Esperar("SYS_RECONECTADO");
        // Closing the server side must produce the disconnect event, and sends must return false
        // until the client reconnects.
        par.Lado.Socket.Close();
        par.Esperar("SYS_DESCONECTADO");
        Assert.False(par.Cliente.IsConectado());
        Assert.False(await par.Cliente.EnviarAsync(Pacote("x")));

        // Accepting again lets the client's reconnect succeed, seen as a second reconnect event.
        par.Aceitar();
        Ambiente.Ate(() => par.Recebidos.Count(r => r == "SYS_RECONECTADO") == 2, "reconexão", 15);
        Assert.True(await par.Cliente.EnviarAsync(Pacote("01+RQ+00+C")));
        var lido = new byte[64];
        int n = par.Lado.Read(lido);
        // The packet reaches the server byte for byte; 15 bytes fit easily in the 64-byte buffer.
        Assert.Equal(Pacote("01+RQ+00+C"), lido.Take(n));
    }
}
