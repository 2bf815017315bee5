/*
 * Appends timestamped lines to daily files in a fixed folder: Log_ files for Gravar, and Dev_
 * files for Dev entries when file writing is enabled. It also keeps a bounded in-memory list of
 * Dev entries with increasing ids, so a poller can fetch only the entries after its last id.
 * LerIncremental reads the day's Log file from a byte offset for the panel's live view. File
 * appends and the Dev list use separate locks.
 */
using System.Reflection;
using System.Text;

namespace ControladorCatracaEvo
{
    /// <summary>
    /// Log compartilhado do dia (a mesma pasta que o /api/logs lê), leitura incremental para o log vivo
    /// e o buffer em memória do Modo DEV.
    /// </summary>
    public static class Logger
    {
        private const string PASTA_LOGS = @"C:\SistemaRestaurante\Logs";
        /// <summary>
        /// Past this cap the oldest entry is dropped. A poller whose last id is older than the
        /// oldest kept entry silently misses the dropped ones.
        /// </summary>
        private const int MAX_ENTRADAS_DEV = 5000;
        private static readonly object _lockArquivo = new object();
        private static readonly object _lockDev = new object();
        private static readonly LinkedList<EntradaDev> _entradasDev = new LinkedList<EntradaDev>();
        /// <summary>
        /// Incremented only under _lockDev. Ids start at 1 and are not reused after LimparDev, so a
        /// poller's last id stays comparable.
        /// </summary>
        private static long _ultimoIdDev;

        public record EntradaDev(long Id, string Hora, string Tipo, string Mensagem);

        public static bool ModoDev { get; set; }
        public static bool DevGravarArquivo { get; set; }

        public static void Gravar(string msg, string tipo)
        {
            string linha = $"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [{tipo}] {msg}";
            // Writing to a console can fail when there is none. The failure is swallowed so the
            // file line is still written.
            try { Console.WriteLine(linha); } catch { }
            Anexar("Log", linha);
        }

        public static void Dev(string msg, string tipo)
        {
            // With ModoDev off, nothing is buffered and nothing goes to the Dev file either.
            if (!ModoDev) return;
            var agora = DateTime.Now;
            lock (_lockDev)
            {
                _entradasDev.AddLast(new EntradaDev(++_ultimoIdDev, agora.ToString("HH:mm:ss.fff"), tipo, msg));
                if (_entradasDev.Count > MAX_ENTRADAS_DEV) _entradasDev.RemoveFirst();
            }
            if (DevGravarArquivo) Anexar("Dev", $"{agora:dd/MM/yyyy HH:mm:ss} [{tipo}] {msg}");
        }

        public static List<EntradaDev> LerDev(long desde, out long ultimoId)
        {
            lock (_lockDev)
            {
                // Example: kept ids 4 to 6 with desde 5 returns [6] and ultimoId 6. An empty list
                // echoes desde back.
                ultimoId = _entradasDev.Count > 0 ? _entradasDev.Last!.Value.Id : desde;
                return _entradasDev.Where(e => e.Id > desde).ToList();
            }
        }

        public static int TotalDev()
        {
            lock (_lockDev) { return _entradasDev.Count; }
        }

        public static void LimparDev()
        {
            lock (_lockDev) { _entradasDev.Clear(); }
        }

        /// <summary>Trecho do log do dia a partir do byte "desde" (log vivo do painel).</summary>
        public static object LerIncremental(long desde, string arquivo)
        {
            string nome = $"Log_{DateTime.Now:yyyy-MM-dd}.txt";
            string caminho = Path.Combine(PASTA_LOGS, nome);
            try
            {
                if (!File.Exists(caminho)) return new { arquivo = nome, posicao = 0L, texto = "" };
                using var fs = File.Open(caminho, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                long fim = fs.Length;
                // Primeira chamada, virada do dia ou ponteiro inválido: começa dos últimos 50 KB, como o /api/logs
                if (arquivo != nome || desde < 0 || desde > fim) desde = Math.Max(0, fim - 50 * 1024);
                var bytes = new byte[fim - desde];
                fs.Seek(desde, SeekOrigin.Begin);
                fs.ReadExactly(bytes);
                return new { arquivo = nome, posicao = fim, texto = Encoding.UTF8.GetString(bytes) };
            }
            catch { return new { arquivo = nome, posicao = desde, texto = "" }; }
        }

        private static void Anexar(string prefixo, string linha)
        {
            try
            {
                lock (_lockArquivo)
                {
                    Directory.CreateDirectory(PASTA_LOGS);
                    string caminho = Path.Combine(PASTA_LOGS, $"{prefixo}_{DateTime.Now:yyyy-MM-dd}.txt");
                    // The ReadWrite share lets LerIncremental read while lines are appended. The
                    // day's file name is chosen at the moment of writing.
                    using var fs = new FileStream(caminho, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                    using var sw = new StreamWriter(fs);
                    sw.WriteLine(linha);
                }
            }
            catch { }
        }
    }

    public static class VersaoApp
    {
        private static readonly Assembly _assembly = typeof(VersaoApp).Assembly;

        public static string Numero => _assembly.GetName().Version?.ToString(3) ?? "0.0.0";

        public static string Completa => _assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? Numero;
    }
}
