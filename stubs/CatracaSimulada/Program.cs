// STAND-IN DO EQUIPAMENTO DA CATRACA — não é a catraca real nem o firmware dela.
// Substitui o dispositivo para que o controlador rode e seja testado nesta máquina: escuta em
// 127.0.0.1:<porta>, atende uma conexão por vez, guarda os cartões e os eventos em memória e
// responde a cada comando a partir desse estado, nos pacotes 0x02 | tamanho (baixo, alto) | ASCII | XOR | 0x03.
//
// Uso:       dotnet run --project stubs/CatracaSimulada -- <porta> <matricula:rfid> ...
// Digitados: saida <cartão> | entrada <cartão> | cartoes | queda | volta

using System.Net;
using System.Net.Sockets;
using System.Text;

const string NUMERO_FABRICA = "9900012345"; // não começa com o prefixo oficial: a checagem de hardware continua valendo
const int CAMPOS_REGISTRO = 22;              // campo 0 = matrícula, 3 = status, 17 = rfid

int porta = int.Parse(args[0]);
var trava = new object();
var cartoes = new List<string[]>();
var eventos = new List<string>(); // índice + 1 = NSR
string mensagemNegado = "";
TcpListener? escuta = null;
TcpClient? conexao = null;

foreach (var arg in args.Skip(1))
{
    var partes = arg.Split(':');
    var registro = Enumerable.Repeat("", CAMPOS_REGISTRO).ToArray();
    registro[0] = partes[0];
    registro[3] = "1";
    registro[17] = partes.Length > 1 ? partes[1] : "";
    cartoes.Add(registro);
}

Volta();
_ = Task.Run(ServirAsync);
Console.WriteLine($"Catraca simulada em 127.0.0.1:{porta} com {cartoes.Count} cartão(ões).");

string? linha;
while ((linha = Console.ReadLine()) != null)
{
    var p = linha.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (p.Length == 0) continue;
    switch (p[0])
    {
        case "saida" or "entrada" when p.Length > 1: Giro(p[1], p[0] == "saida" ? "2" : "1"); break;
        case "cartoes": lock (trava) foreach (var c in cartoes) Console.WriteLine($"matricula={c[0]} rfid={c[17]} status={c[3]}"); break;
        case "queda": Queda(); break;
        case "volta": Volta(); break;
        default: Console.WriteLine("Comandos: saida <cartão> | entrada <cartão> | cartoes | queda | volta"); break;
    }
}
await Task.Delay(Timeout.Infinite); // sem entrada (rodando em segundo plano): continua atendendo

string[]? Cartao(string lido)
{
    string id = lido.TrimStart('0');
    return cartoes.FirstOrDefault(c => c[0].TrimStart('0') == id || (c[17].Length > 0 && c[17].TrimStart('0') == id));
}

void Giro(string lido, string direcao)
{
    lock (trava)
    {
        var cartao = Cartao(lido);
        string codigo = cartao == null ? "30" : cartao[3] == "0" ? "32" : "81";
        string data = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
        eventos.Add($"{eventos.Count + 1}[{codigo}[{lido}[{data}[{direcao}");
        Console.WriteLine($"Evento NSR {eventos.Count}: código {codigo}, cartão {lido}" + (codigo == "32" ? $" ({mensagemNegado})" : ""));
        Enviar($"01+REON+000+{codigo}]{lido}]{data}]{direcao}]");
    }
}

void Queda()
{
    lock (trava)
    {
        escuta?.Stop();
        escuta = null;
        conexao?.Close();
        Console.WriteLine("Rede cortada: conexões recusadas até 'volta'.");
    }
}

void Volta()
{
    lock (trava)
    {
        if (escuta != null) return;
        escuta = new TcpListener(IPAddress.Loopback, porta);
        escuta.Start();
    }
}

async Task ServirAsync()
{
    while (true)
    {
        TcpListener? atual;
        lock (trava) atual = escuta;
        if (atual == null) { await Task.Delay(200); continue; }
        TcpClient cliente;
        try { cliente = await atual.AcceptTcpClientAsync(); }
        catch { continue; } // escuta parada pela 'queda'
        lock (trava) conexao = cliente;
        Console.WriteLine("Controlador conectado.");
        try { await AtenderAsync(cliente.GetStream()); } catch { }
        lock (trava) { if (conexao == cliente) conexao = null; }
        cliente.Close();
        Console.WriteLine("Controlador desconectado.");
    }
}

async Task AtenderAsync(NetworkStream stream)
{
    var pendente = new List<byte>();
    var bloco = new byte[4096];
    int lidos;
    while ((lidos = await stream.ReadAsync(bloco)) > 0)
    {
        pendente.AddRange(bloco.Take(lidos));
        while (true)
        {
            int inicio = pendente.IndexOf(0x02);
            if (inicio < 0) { pendente.Clear(); break; }
            pendente.RemoveRange(0, inicio);
            if (pendente.Count < 5) break;
            int tamanho = pendente[1] | pendente[2] << 8;
            if (pendente.Count < tamanho + 5) break;
            var pacote = pendente.GetRange(0, tamanho + 5).ToArray();
            pendente.RemoveRange(0, tamanho + 5);
            string comando = Encoding.ASCII.GetString(pacote, 3, tamanho);
            if (!Pacote(comando).SequenceEqual(pacote)) continue; // checksum ou fim inválido
            Console.WriteLine("<< " + comando);
            lock (trava)
            {
                string? resposta = Responder(comando);
                if (resposta != null) Enviar(resposta);
            }
        }
    }
}

string? Responder(string comando)
{
    if (comando == "01+RC+00+NR_FAB") return $"01+RC+000+NR_FAB[{NUMERO_FABRICA}]";
    if (comando == "01+RQ+00+C") return $"01+RQ+000+C]{cartoes.Count}";
    if (comando == "01+RQ+00+R") return $"01+RQ+000+R]{eventos.Count}";
    if (comando.StartsWith("01+RCAR+00+10]"))
    {
        var lote = cartoes.Skip(int.Parse(comando.Substring(14))).Take(10).ToList();
        return lote.Count == 0 ? "01+RCAR+012+" : "01+RCAR+000+[" + string.Join("][", lote.Select(c => string.Join("[", c))) + "]";
    }
    if (comando.StartsWith("01+RR+00+T]"))
    {
        var p = comando.Split(']');
        var lista = eventos.Skip(Math.Max(0, int.Parse(p[2]) - 1)).Take(int.Parse(p[1]));
        return "01+RR+000+" + string.Concat(lista.Select(e => e + "]"));
    }
    if (comando.StartsWith("01+ECAR+00+"))
    {
        var p = comando.Split('+');
        var codigos = new StringBuilder();
        foreach (var item in p[4].Split(']', StringSplitOptions.RemoveEmptyEntries))
        {
            var registro = item.Split('[').Skip(2).ToArray(); // "A" e o campo vazio vêm antes do registro
            var cartao = registro.Length > 17 ? Cartao(registro[0]) : null;
            if (cartao != null)
            {
                cartao[3] = registro[3];
                if (registro[17].Length > 0) cartao[17] = registro[17];
            }
            codigos.Append(cartao != null ? "0]" : "180]");
        }
        return $"01+ECAR+000+{p[3]}+{codigos}";
    }
    if (comando.StartsWith("01+EC+00+"))
    {
        mensagemNegado = comando.Substring(9);
        return "01+EC+000+0";
    }
    return null;
}

void Enviar(string dados)
{
    if (conexao == null) return;
    try { conexao.GetStream().Write(Pacote(dados)); Console.WriteLine(">> " + dados); } catch { }
}

static byte[] Pacote(string dados)
{
    var bytes = Encoding.ASCII.GetBytes(dados);
    var pacote = new List<byte> { 2, (byte)(bytes.Length % 256), (byte)(bytes.Length / 256) };
    pacote.AddRange(bytes);
    byte checksum = (byte)(pacote[1] ^ pacote[2]);
    foreach (byte b in bytes) checksum ^= b;
    pacote.Add(checksum);
    pacote.Add(3);
    return pacote.ToArray();
}
