/*
 * Loads and saves the settings as indented JSON in config.json, resolved against the current
 * working directory, and keeps a SHA-256 fingerprint of the bytes this process last read or wrote.
 * That fingerprint is how VerificarAlteracaoExterna tells an outside edit from the program's own
 * saves. One lock serializes file access and every update of the fingerprint, while audit logging
 * runs after the lock is released. The class also builds the panel address and makes sure the
 * hosts file maps the access name to 127.0.0.1.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace ControladorCatracaEvo
{
    public class CatracaConfig
    {
        public string Ip { get; set; } = "";
        public int Porta { get; set; }
    }

    /// <summary>
    /// Configuração gravada em config.json (pasta do programa). Vai e volta inteira pelo painel (/api/config).
    /// </summary>
    public class ConfigData
    {
        public int PortaWeb { get; set; }                    // 0 = 9001
        public string UsuarioWeb { get; set; } = "";         // vazio = usuário padrão do Program
        public string SenhaWeb { get; set; } = "";
        public string SenhaMenu { get; set; } = "";          // senha de admin (reiniciar serviço, Modo DEV)
        public string NomeAcesso { get; set; } = "";         // vazio = registra "catraca" no hosts ao subir
        public string? IpLocalPC { get; set; }               // placa de rede do PC usada para falar com as catracas
        public string PastaMonitorada { get; set; } = @"C:\SistemaRestaurante\XML";
        public List<CatracaConfig> Catracas { get; set; } = new List<CatracaConfig>();
        public double ToleranciaXmlHoras { get; set; }       // 0 = sem limite
        public bool PriorizarLiberacao { get; set; }
        public bool InverterLogica { get; set; }
        public bool DeletarXmlAoSair { get; set; }
        public bool BloquearHardwareNaoAutorizado { get; set; }
        public bool LimpezaAutomaticaXml { get; set; }
        public string HorarioLimpezaXml { get; set; } = "";  // "HH:mm"
        public List<int>? DiasLimpezaXml { get; set; }       // DayOfWeek (0 = domingo); nulo = todos os dias
        public int MargemRecuperacaoMinutos { get; set; }    // 0 = 15
        public bool ModoDevLog { get; set; }
        public bool ModoDevGravarArquivo { get; set; }
    }

    public static class Configuracao
    {
        private const string ARQUIVO = "config.json";
        private const string NOME_HOSTS = "catraca";
        /// <summary>
        /// Case-insensitive names let a hand-edited file with different key casing still load. The
        /// serialized bytes are hashed as they are, so these options also shape the fingerprint.
        /// </summary>
        private static readonly JsonSerializerOptions _opcoes = new JsonSerializerOptions { WriteIndented = true, PropertyNameCaseInsensitive = true };
        private static readonly object _lock = new object();
        /// <summary>
        /// The empty value is also what VersaoAtual returns for a missing file, so a file that does
        /// not exist never triggers the outside-change warning. If the file exists but nothing has
        /// been loaded or saved yet, the first check reports a change.
        /// </summary>
        private static string _versaoConhecida = ""; // última versão lida ou gravada por este programa

        public static ConfigData Carregar() => CarregarComVersao().cfg;

        public static (ConfigData cfg, string versao) CarregarComVersao()
        {
            lock (_lock)
            {
                // Returns defaults and an empty version without touching _versaoConhecida, so an
                // earlier fingerprint is kept.
                if (!File.Exists(ARQUIVO)) return (new ConfigData(), "");
                byte[] bytes = File.ReadAllBytes(ARQUIVO);
                _versaoConhecida = Versao(bytes);
                // The fingerprint covers exactly the bytes that were deserialized. A JSON null
                // gives defaults, and malformed JSON throws out of this method and out of
                // Carregar.
                return (JsonSerializer.Deserialize<ConfigData>(bytes, _opcoes) ?? new ConfigData(), _versaoConhecida);
            }
        }

        public static string VersaoAtual()
        {
            lock (_lock) { return File.Exists(ARQUIVO) ? Versao(File.ReadAllBytes(ARQUIVO)) : ""; }
        }

        /// <summary>
        /// Hashes the raw bytes, so even an edit that only changes whitespace counts as a new
        /// version.
        /// </summary>
        private static string Versao(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

        public static void Salvar(ConfigData cfg, string? origem)
        {
            lock (_lock)
            {
                byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(cfg, _opcoes);
                File.WriteAllBytes(ARQUIVO, bytes);
                // This is set only after the write succeeds, so the next VerificarAlteracaoExterna
                // sees no change. A failed write throws before this line and before the audit log.
                _versaoConhecida = Versao(bytes);
            }
            Logger.Gravar($"💾 Configuração salva. Origem: {origem ?? "o próprio sistema"}. Regras em vigor: {ResumoRegras(cfg)}", "AUDITORIA");
        }

        public static string ResumoRegras(ConfigData cfg)
        {
            // Example: [1,3] prints "dias 1,3". An empty list prints "dias " with nothing after
            // it.
            string dias = cfg.DiasLimpezaXml == null ? "todos os dias" : "dias " + string.Join(",", cfg.DiasLimpezaXml);
            return $"tolerância: {(cfg.ToleranciaXmlHoras > 0 ? cfg.ToleranciaXmlHoras + "h" : "sem limite")}" +
                   $" | priorizar liberação: {SimNao(cfg.PriorizarLiberacao)}" +
                   $" | lógica invertida: {SimNao(cfg.InverterLogica)}" +
                   $" | apagar XML na saída: {SimNao(cfg.DeletarXmlAoSair)}" +
                   $" | bloquear hardware não autorizado: {SimNao(cfg.BloquearHardwareNaoAutorizado)}" +
                   $" | limpeza automática: {(cfg.LimpezaAutomaticaXml ? $"{cfg.HorarioLimpezaXml} ({dias})" : "não")}" +
                   $" | catracas: {cfg.Catracas.Count}";
        }

        private static string SimNao(bool valor) => valor ? "sim" : "não";

        public static string EnderecoPainel(ConfigData cfg)
        {
            string nome = string.IsNullOrWhiteSpace(cfg.NomeAcesso) ? "localhost" : cfg.NomeAcesso;
            return $"http://{nome}:{(cfg.PortaWeb > 0 ? cfg.PortaWeb : 9001)}";
        }

        /// <summary>Avisa (só avisa) quando o config.json foi alterado fora deste programa.</summary>
        public static void VerificarAlteracaoExterna(string? origem)
        {
            // The fingerprint is read first and compared afterwards under the lock. On a
            // difference the new fingerprint is adopted, so the same edit is logged only once.
            string atual = VersaoAtual();
            lock (_lock)
            {
                if (atual == _versaoConhecida) return;
                _versaoConhecida = atual;
            }
            Logger.Gravar($"⚠️ config.json alterado {origem ?? "fora do painel"}. As regras em vigor só mudam no próximo reinício do motor.", "AUDITORIA");
        }

        /// <summary>Garante a linha "127.0.0.1 catraca" no hosts e devolve o nome; "" se o hosts não puder ser lido ou gravado.</summary>
        public static string NomeNoHosts(string? caminhoHosts)
        {
            // An explicit path wins. Otherwise Windows builds the path from SystemRoot, falling
            // back to C:\Windows, and every other system uses /etc/hosts.
            string caminho = caminhoHosts ?? (OperatingSystem.IsWindows()
                ? Path.Combine(Environment.GetEnvironmentVariable("SystemRoot") ?? @"C:\Windows", "System32", "drivers", "etc", "hosts")
                : "/etc/hosts");
            try
            {
                bool presente = File.ReadAllLines(caminho).Any(linha =>
                {
                    var partes = linha.Split('#')[0].Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                    return partes.Length > 1 && partes[0] == "127.0.0.1" && partes.Skip(1).Contains(NOME_HOSTS, StringComparer.OrdinalIgnoreCase);
                });
                if (!presente)
                {
                    // The leading newline keeps the entry off a last line that has no line
                    // terminator. Any read or write failure, such as missing permission, lands in
                    // the catch and gives "".
                    File.AppendAllText(caminho, Environment.NewLine + "127.0.0.1 " + NOME_HOSTS + Environment.NewLine);
                    Logger.Gravar($"🌐 Nome de acesso '{NOME_HOSTS}' registrado em {caminho}.", "SISTEMA");
                }
                // The name is returned whether the entry was already there or has just been added.
                return NOME_HOSTS;
            }
            catch { return ""; }
        }

        public static bool GravarNomeAcesso(string nome, string? origem)
        {
            try
            {
                // Rereads the file so only NomeAcesso differs from what is on disk. Malformed JSON
                // or a failed write makes this method return false.
                var cfg = Carregar();
                cfg.NomeAcesso = nome;
                Salvar(cfg, origem);
                return true;
            }
            catch { return false; }
        }
    }
}
