using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace ControladorCatracaEvo
{
    /// <summary>
    /// Conexão com uma catraca: o PC conecta em ip:porta (a catraca escuta) e reconecta sozinho.
    /// Cada pacote válido recebido (0x02, tamanho baixo/alto, dados ASCII, checksum XOR, 0x03)
    /// é entregue como texto; quedas e retornos chegam como SYS_DESCONECTADO / SYS_RECONECTADO.
    /// </summary>
    public class ClientTcp
    {
        private const int ESPERA_RECONEXAO_MS = 3000;

        private readonly int _porta;
        private readonly string _ipInterfaceEscuta;
        private readonly Action<string> _aoReceber;
        private readonly SemaphoreSlim _lockEnvio = new SemaphoreSlim(1, 1);
        private TcpClient? _conexao; // conexão viva; nula quando não há
        private volatile bool _parado;

        public string Ip { get; }

        public ClientTcp(string ip, int porta, string ipInterfaceEscuta, Action<string> aoReceber, ConfigData cfg)
        {
            Ip = ip;
            _porta = porta;
            _ipInterfaceEscuta = ipInterfaceEscuta;
            _aoReceber = aoReceber;
        }

        public void Iniciar() => _ = Task.Run(LoopConexaoAsync);

        private async Task LoopConexaoAsync()
        {
            while (!_parado)
            {
                var tcp = new TcpClient(AddressFamily.InterNetwork);
                try
                {
                    // Placa de rede escolhida no PC (IpLocalPC)
                    if (IPAddress.TryParse(_ipInterfaceEscuta, out var ipLocal) && !ipLocal.Equals(IPAddress.Any))
                        tcp.Client.Bind(new IPEndPoint(ipLocal, 0));
                    await tcp.ConnectAsync(Ip, _porta);
                    if (_parado) break;
                    _conexao = tcp;
                    Avisar("SYS_RECONECTADO");
                    await LerAsync(tcp.GetStream());
                }
                catch { }
                finally
                {
                    bool estavaConectado = Interlocked.CompareExchange(ref _conexao, null, tcp) == tcp;
                    tcp.Close();
                    if (estavaConectado) Avisar("SYS_DESCONECTADO");
                }
                if (!_parado) await Task.Delay(ESPERA_RECONEXAO_MS);
            }
        }

        private async Task LerAsync(NetworkStream stream)
        {
            var pendente = new List<byte>();
            var bloco = new byte[4096];
            int lidos;
            while ((lidos = await stream.ReadAsync(bloco)) > 0)
            {
                pendente.AddRange(bloco.Take(lidos));
                ExtrairPacotes(pendente);
            }
        }

        private void ExtrairPacotes(List<byte> pendente)
        {
            while (pendente.Count > 0)
            {
                int inicio = pendente.IndexOf(0x02);
                if (inicio != 0) { Descartar(pendente, inicio < 0 ? pendente.Count : inicio); continue; }
                if (pendente.Count < 5) return; // cabeçalho incompleto: espera o resto

                int tamanho = pendente[1] | pendente[2] << 8;
                if (pendente.Count < tamanho + 5) return; // pacote incompleto: espera o resto

                byte checksum = (byte)(pendente[1] ^ pendente[2]);
                for (int i = 3; i < 3 + tamanho; i++) checksum ^= pendente[i];
                if (checksum != pendente[3 + tamanho] || pendente[4 + tamanho] != 0x03)
                {
                    Descartar(pendente, 1); // 0x02 falso: o resto vira lixo até o próximo 0x02
                    continue;
                }

                string dados = Encoding.ASCII.GetString(pendente.GetRange(3, tamanho).ToArray());
                pendente.RemoveRange(0, tamanho + 5);
                Avisar(dados);
            }
        }

        // Bytes fora de um pacote válido são descartados; se neles houver um giro (81]cartão), a saída não se perde.
        private void Descartar(List<byte> pendente, int quantidade)
        {
            string lixo = Encoding.ASCII.GetString(pendente.GetRange(0, quantidade).ToArray());
            pendente.RemoveRange(0, quantidade);
            var m = Regex.Match(lixo, @"(?<!\d)81\](\d+)");
            if (m.Success) Avisar("SYS_FRAGMENTO_ORFAO]" + m.Groups[1].Value);
        }

        private void Avisar(string dados)
        {
            if (_parado) return;
            try { _aoReceber(dados); } catch { }
        }

        public async Task<bool> EnviarAsync(byte[] pacote)
        {
            var tcp = _conexao;
            if (tcp == null) return false;
            await _lockEnvio.WaitAsync();
            try
            {
                await tcp.GetStream().WriteAsync(pacote);
                return true;
            }
            catch
            {
                tcp.Close(); // escrita falhou: conta como conexão perdida
                return false;
            }
            finally { _lockEnvio.Release(); }
        }

        public bool IsConectado() => _conexao?.Connected == true;

        public void Desconectar() => _conexao?.Close();

        public void Parar()
        {
            _parado = true;
            _conexao?.Close();
        }
    }
}
