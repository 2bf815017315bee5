/*
 * Keeps the access status of cards registered on a set of TCP-connected catraca devices in step
 * with the XML rows found in a watched folder, running as a hosted background service. Start-up
 * and config reload follow the same sequence: stop old clients, rebuild per-IP state, open one
 * ClientTcp per device, download each device's card table, read its current NSR, request the
 * events recorded since the saved NSR, and then restore card statuses from the XML folder. File
 * changes arrive from a FileSystemWatcher and a one-second poll, and device messages arrive
 * through ProcessarGiroRecebido. Both lead to ReavaliarStatusEEnviar, which derives a status from
 * non-expired rows and queues it for ProcessarFilaIsolada, which sends ECAR batches and waits for
 * acknowledgement flags set by the receive callback. A five-second watchdog recovers devices
 * flagged as pending sync, and ObterSnapshotJson serves a cached JSON view of the folder to the
 * web panel.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Threading;

namespace ControladorCatracaEvo
{
    /// <summary>
    /// Restricted to Windows because the class asks the Windows service host whether it is running
    /// as a service and restarts itself through cmd.exe with net stop and net start.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class Worker : BackgroundService
    {
        /// <summary>
        /// False while start-up or reload is rebuilding state, true once the initial sync and
        /// restore have finished. It is volatile because the TCP callback, the poll loop and the
        /// watchdog read it from other threads. Disconnect and reconnect notices,
        /// ReavaliarStatusEEnviar and the poll loop all do nothing while it is false.
        /// </summary>
        private volatile bool _cargaInicialConcluida = false;
        private ConfigData _config = new ConfigData();

        // Prefixo do número de fábrica (NR_FAB) aceito como hardware autorizado.
        private const string PREFIXO_HARDWARE_OFICIAL = "0131";

        /// <summary>
        /// Recreated by IniciarMonitoramentoArquivos and disposed by PararSistemaAsync. Raising is
        /// switched off before disposal so no handler fires while the instance is being torn down.
        /// </summary>
        private FileSystemWatcher _watcher;
        /// <summary>
        /// Re-entry guard for RecarregarConfigAsync. The poll and watchdog loops skip their work
        /// while it is set. ProcessarFilaIsolada also refuses to buffer a batch for a disconnected
        /// device during a restart, because the buffers are about to be replaced.
        /// </summary>
        private bool _sistemaReiniciando;

        /// <summary>
        /// Per device IP, a map from matrícula to RFID holding the card table downloaded from that
        /// device. Its keys are also the device list that restore, reevaluation and the panel
        /// iterate. It is filled by ProcessarBlocoRegistrosIsolado and updated after each confirmed
        /// batch.
        /// </summary>
        private ConcurrentDictionary<string, ConcurrentDictionary<string, string>> _bancosPorIp = new ();
        /// <summary>
        /// Key "ip_matricula" mapped to the status ("0" or "1") the device is known to hold. It
        /// comes from the device's own card table or from a confirmed batch, and it lets senders
        /// skip a status that is already in effect.
        /// </summary>
        private ConcurrentDictionary<string, string> _ultimoStatusConfirmadoIp = new ();
        /// <summary>
        /// Start time of the current outage per IP, taken from the last_online file. It is removed
        /// when a watchdog recovery finishes.
        /// </summary>
        private ConcurrentDictionary<string, DateTime> _inicioQuedaPorIp = new ();
        /// <summary>
        /// Set true when an NSR reply (R]) is parsed, and reset to false by
        /// ObterNsrComSocketPrincipal before it asks.
        /// </summary>
        private ConcurrentDictionary<string, bool> _rqRecebidoPorIp = new ();
        /// <summary>
        /// Set true when a message containing RH+ arrives from the device.
        /// </summary>
        private ConcurrentDictionary<string, bool> _rhRecebidoPorIp = new ();
        /// <summary>
        /// Last NSR seen per IP, kept as a string. It is written both by the R] reply handler and
        /// by the start-up and recovery catch-up code.
        /// </summary>
        private ConcurrentDictionary<string, string> _ultimoNsrPorIp = new ();
        /// <summary>
        /// Pending (matrícula, rfid, status) updates per device. ProcessarFilaIsolada drains this
        /// queue in batches of up to 19.
        /// </summary>
        private ConcurrentDictionary<string, ConcurrentQueue<(string matricula, string rfid, string status)>> _filasPorIp = new ();
        /// <summary>
        /// Items from a batch that could not be confirmed or sent. ProcessarFilaIsolada puts these
        /// at the front of the next batch, so they are retried before newer queue items.
        /// </summary>
        private ConcurrentDictionary<string, List<(string matricula, string rfid, string status)>> _bufferDeFalhaPorIp = new ();
        /// <summary>
        /// Per-IP flag that allows a single queue worker at a time. DispararFilaDeEnvio sets it
        /// atomically, and the worker clears it on exit.
        /// </summary>
        private ConcurrentDictionary<string, bool> _processandoFilaPorIp = new ();
        /// <summary>
        /// Acknowledgement flag per IP. A sender sets it to false just before each send, and
        /// ProcessarGiroRecebido sets it to true on an OK reply to ECAR or EC. Senders poll it
        /// every 50 ms.
        /// </summary>
        private ConcurrentDictionary<string, bool> _confirmacoesPorIp = new ();
        /// <summary>
        /// Count of confirmed items during one run of the queue worker. It is used for the
        /// completion log and reset when the worker exits.
        /// </summary>
        private ConcurrentDictionary<string, int> _acumuladoresPorIp = new ();
        /// <summary>
        /// Outcome of the last ECAR send per IP: "AGUARDANDO" while waiting, "0" when accepted,
        /// "180" when the device reports that some cards were not found.
        /// </summary>
        private ConcurrentDictionary<string, string> _resultadoEcarPorIp = new ();
        /// <summary>
        /// Raw replies to RQ and RCAR requests per IP. The receive callback routes them here, and
        /// the synchronous request loops in the sync and NSR methods dequeue them and discard
        /// anything else they find.
        /// </summary>
        private ConcurrentDictionary<string, ConcurrentQueue<string>> _filasSyncPorIp = new ();
        /// <summary>
        /// Per file path, the last-write UTC time and the expiry result from the last evaluation.
        /// AgendarReavaliacao uses it to discard unchanged files and to detect a file crossing the
        /// tolerance limit.
        /// </summary>
        private Dictionary<string, (DateTime modificacao, bool expirado)> _cacheUltimaModificacao = new ();
        /// <summary>
        /// Moment at which RestaurarEstadoDosCartoesAsync judged expiry. Silent initial reads
        /// record expiry as of this instant, so a file that expires later is seen as a transition
        /// by the next poll.
        /// </summary>
        private DateTime _validadeAvaliadaEm = DateTime.MinValue;
        /// <summary>
        /// IDs last read from each file. A deleted file can no longer be read, so
        /// ProcessarDelecaoArquivo relies on this entry to know which comandas to reevaluate.
        /// </summary>
        private Dictionary<string, HashSet<string>> _idsPorArquivoCache = new ();
        /// <summary>
        /// Guards both _cacheUltimaModificacao and _idsPorArquivoCache, which are always updated
        /// together.
        /// </summary>
        private readonly object _lockCacheArq = new object();
        /// <summary>
        /// True means the device needs a recovery pass. The queue worker stops and parks its batch
        /// in the failure buffer, and the watchdog starts recovery when the client is connected.
        /// </summary>
        private ConcurrentDictionary<string, bool> _catracasPendentesSync = new ();
        /// <summary>
        /// Marks a recovery task as running for an IP, so a watchdog tick does not start a second
        /// one before the first finishes.
        /// </summary>
        private ConcurrentDictionary<string, bool> _catracasEmRecovery = new ();
        /// <summary>
        /// IPs whose NR_FAB check failed while blocking was enabled. Sends, reevaluations and panel
        /// lookups skip them, and they are cleared on start and reload.
        /// </summary>
        private ConcurrentDictionary<string, byte> _blacklistedIps = new ();
        /// <summary>
        /// Time of the last processed reevaluation per file path. Events within 1 s of it are
        /// dropped. Entries older than 2 minutes are purged by ExecutarFaxinaDeMemoria.
        /// </summary>
        private Dictionary<string, DateTime> _debounceEventos = new ();
        private readonly object _lockDebounce = new object();
        /// <summary>
        /// Comandas whose XML the service deleted itself. A matching deletion event consumes the
        /// entry instead of reevaluating it. Entries older than 5 minutes are purged.
        /// </summary>
        private Dictionary<string, DateTime> _idsIgnorarDelecao = new ();
        private readonly object _lockLista = new object();
        /// <summary>
        /// Active clients. When a device is blacklisted the whole list is replaced rather than
        /// changed in place, so loops that took a ToList copy or are iterating the old list keep
        /// working.
        /// </summary>
        private List<ClientTcp> _clientesAtivos = new List<ClientTcp>();
        /// <summary>
        /// Last card id seen in a denial (REON code 32), with its time. A code 81 turn without an
        /// id within 15 s of it is attributed to that card. Both fields are guarded by
        /// _lockMemoria.
        /// </summary>
        private string _ultimoCartaoOuMatricula = "0";
        private DateTime _dataUltimaLeitura = DateTime.MinValue;
        private readonly object _lockMemoria = new object();
        /// <summary>
        /// Date (yyyy-MM-dd) of the last scheduled XML cleanup. The scheduler ticks every 30 s, so
        /// the configured HH:mm can match twice; this date stops the second run that day.
        /// </summary>
        private string _ultimoDiaLimpo = "";

        /// <summary>
        /// Service name passed to net stop and net start by ReiniciarServicoWindows.
        /// </summary>
        public const string NOME_SERVICO = "XmlEvoServicePlus";

        /// <summary>
        /// The maintenance loops start before IniciarSistemaCompleto, but each one checks the
        /// start-up flags, so they stay idle until the load completes. Task.Delay(-1,
        /// stoppingToken) keeps the method pending until the host cancels it.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            Logger.Gravar("=== CONTROLADOR CATRACA XML (V" + VersaoApp.Completa + ") ===", "SISTEMA");

            IniciaLoopsDeManutencao(stoppingToken);
            await IniciarSistemaCompleto();

            await Task.Delay(-1, stoppingToken);
        }

        /// <summary>
        /// Builds a per-device state file path in the application folder. Dots in the IP become
        /// underscores, so prefix last_nsr and IP a.b.c.d give last_nsr_a_b_c_d.txt.
        /// </summary>
        private string ObterCaminhoArquivoEstado(string ip, string prefixo)
        {
            string nomeArq = prefixo + "_" + ip.Replace(".", "_") + ".txt";
            return System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, nomeArq);
        }

        /// <summary>
        /// Writes the current time in round-trip ("o") format. The watchdog calls it every 5 s for
        /// connected devices with no pending sync, and because the file survives restarts, an
        /// outage start can be recovered after the process restarts.
        /// </summary>
        private void AtualizarUltimoContatoRede(string ip)
        {
            try { System.IO.File.WriteAllText(ObterCaminhoArquivoEstado(ip, "last_online"), DateTime.Now.ToString("o")); } catch { }
        }

        /// <summary>
        /// Parses the last_online time with RoundtripKind to match the "o" format it was written
        /// in. A missing or unreadable file yields the current time, so the outage is treated as
        /// starting now.
        /// </summary>
        private DateTime ObterInicioDaQueda(string ip)
        {
            try
            {
                string caminho = ObterCaminhoArquivoEstado(ip, "last_online");
                if (System.IO.File.Exists(caminho))
                    return DateTime.Parse(System.IO.File.ReadAllText(caminho), null, DateTimeStyles.RoundtripKind);
            }
            catch { }
            return DateTime.Now;
        }

        /// <summary>
        /// Persists the NSR so the catch-up after a restart knows where to resume. Write errors are
        /// ignored, so the file may hold an older value.
        /// </summary>
        private void AtualizarNsrGravado(string ip, int nsr)
        {
            try { System.IO.File.WriteAllText(ObterCaminhoArquivoEstado(ip, "last_nsr"), nsr.ToString()); } catch { }
        }

        /// <summary>
        /// Returns 0 when the file is missing or does not parse. Callers treat only values above 0
        /// as a usable base.
        /// </summary>
        private int LerNsrGravado(string ip)
        {
            try
            {
                string caminho = ObterCaminhoArquivoEstado(ip, "last_nsr");
                if (System.IO.File.Exists(caminho) && int.TryParse(System.IO.File.ReadAllText(caminho), out int nsr))
                    return nsr;
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Runs the full start sequence. Its order matters: per-IP containers must exist before the
        /// listeners (the callback enqueues into them), the card tables must be loaded before
        /// restore (restore only sends to matrículas found there), and _cargaInicialConcluida is
        /// set before the watcher starts. Any exception is logged and leaves the service partly
        /// started.
        /// </summary>
        private async Task IniciarSistemaCompleto()
        {
            try
            {
                Logger.Gravar("🚀 Iniciando serviços...", "SUCESSO");
                // Stops any previous clients and watcher first, so a second start does not leave
                // duplicate listeners on the same devices.
                await PararSistemaAsync();
                _cargaInicialConcluida = false;

                _blacklistedIps.Clear();
                _bancosPorIp.Clear();
                _filasPorIp.Clear();
                _bufferDeFalhaPorIp.Clear();
                _filasSyncPorIp.Clear();
                _sistemaReiniciando = false;

                _config = Configuracao.Carregar();
                AplicarModoDev();

                // Nome de acesso: se ainda não definido, registra o nome no hosts ao subir.
                if (string.IsNullOrWhiteSpace(_config.NomeAcesso))
                {
                    // NomeAcesso is filled only when the computed name is non-empty and the save
                    // reports success. Otherwise it stays blank and the attempt repeats on the
                    // next start.
                    string nomeCalc = Configuracao.NomeNoHosts(null);
                    if (nomeCalc.Length > 0 && Configuracao.GravarNomeAcesso(nomeCalc, null))
                        _config.NomeAcesso = nomeCalc;
                }
                Logger.Gravar("🌐 Painel web: " + Configuracao.EnderecoPainel(_config), "SISTEMA");
                Logger.Gravar("⚙️ Regras em vigor: " + Configuracao.ResumoRegras(_config), "AUDITORIA");

                _catracasPendentesSync.Clear();
                _catracasEmRecovery.Clear();

                // Creates fresh per-IP containers for every configured device. The sync method
                // indexes _bancosPorIp[ip] directly and the callback enqueues into
                // _filasSyncPorIp, so these must exist before any client connects.
                foreach (var catraca in _config.Catracas)
                {
                    _bancosPorIp[catraca.Ip] = new ConcurrentDictionary<string, string>();
                    _filasPorIp[catraca.Ip] = new ConcurrentQueue<(string, string, string)>();
                    _bufferDeFalhaPorIp[catraca.Ip] = new List<(string, string, string)>();
                    _filasSyncPorIp[catraca.Ip] = new ConcurrentQueue<string>();
                    _processandoFilaPorIp[catraca.Ip] = false;
                    _confirmacoesPorIp[catraca.Ip] = false;
                    _acumuladoresPorIp[catraca.Ip] = 0;
                }

                await IniciarListenersTcp();

                foreach (var catraca in _config.Catracas)
                {
                    // Only devices already connected are synced here. A device that connects later
                    // sends SYS_RECONECTADO, which flags it for the watchdog's recovery pass.
                    var cli = _clientesAtivos.FirstOrDefault(c => c.Ip == catraca.Ip);
                    if (cli != null && cli.IsConectado())
                    {
                        await TentarSincronizarBaseEspecifica(cli);

                        Logger.Gravar($"[{catraca.Ip}] 🔍 Configurando NSR base da catraca no boot...", "CONFIG");
                        // The RQ reply handler in ProcessarGiroRecebido rewrites the NSR file as
                        // soon as the reply arrives, so the stored base has to be captured first.
                        int nsrGravado = LerNsrGravado(catraca.Ip); // antes do RQ: a resposta dele já regrava o NSR
                        int nsrAtual = await ObterNsrComSocketPrincipal(cli);

                        if (nsrAtual > 0)
                        {
                            _ultimoNsrPorIp[catraca.Ip] = nsrAtual.ToString();
                            AtualizarNsrGravado(catraca.Ip, nsrAtual);

                            // Catch-up range. With saved 120 and current 125, it requests 5 events
                            // starting at 121. Otherwise it rescans the last few: with current
                            // 125, it starts at 122 and requests 4; with current 2, it starts at 1
                            // and requests 2.
                            if (nsrGravado > 0 && nsrAtual > nsrGravado)
                            {
                                int nsrInicio = nsrGravado + 1;
                                int diferenca = nsrAtual - nsrGravado;
                                Logger.Gravar($"[{catraca.Ip}] 📊 PC estava desligado! {diferenca} eventos ocorreram offline. Baixando a partir do {nsrInicio}...", "CONFIG");
                                await ColetarRegistrosPeriodoQuedaAsync(cli, diferenca, nsrInicio.ToString());
                            }
                            else
                            {
                                int nsrInicio = Math.Max(1, nsrAtual - 3);
                                int diferenca = nsrAtual - nsrInicio + 1;
                                Logger.Gravar($"[{catraca.Ip}] 🧹 Varredura de Boot: Puxando últimos {diferenca} eventos da memória por segurança a partir do {nsrInicio}...", "CONFIG");
                                await ColetarRegistrosPeriodoQuedaAsync(cli, diferenca, nsrInicio.ToString());
                            }
                        }
                    }
                }

                // Sends the default blocked-access message with no extra text. Failures are
                // swallowed so one device rejecting it does not stop start-up.
                try { await EnviarMensagemBloqueioAsync(""); } catch { }
                try { await RestaurarEstadoDosCartoesAsync(); } catch (Exception ex) { Logger.Gravar("❌ Falha ao restaurar o estado dos cartões: " + ex.Message, "ERRO"); }

                // The flag is raised before the watcher starts, so file events arriving from then
                // on are reevaluated rather than ignored.
                _cargaInicialConcluida = true;
                IniciarMonitoramentoArquivos();
                Logger.Gravar("✅ Sistema Inicializado e Pronto.", "SISTEMA");
            }
            catch (Exception ex) { Logger.Gravar("❌ Erro fatal na inicialização: " + ex.Message, "ERRO"); }
        }

        /// <summary>
        /// The callback lambda captures the catraca of its own loop iteration, so each client
        /// reports with its own IP. After 4 s the connected clients are asked for NR_FAB. The
        /// replies may blacklist a device, and the final 2 s wait gives that time to happen before
        /// the caller starts syncing.
        /// </summary>
        private async Task IniciarListenersTcp()
        {
            if (_clientesAtivos.Count > 0) _clientesAtivos.Clear();
            // A null IpLocalPC means listening on every interface.
            string ipInterfaceEscuta = _config.IpLocalPC ?? "0.0.0.0";

            foreach (var catraca in _config.Catracas)
            {
                var cliente = new ClientTcp(catraca.Ip, catraca.Porta, ipInterfaceEscuta, (dados) => ProcessarGiroRecebido(dados, catraca.Ip), _config);
                cliente.Iniciar();
                _clientesAtivos.Add(cliente);
            }

            Logger.Gravar("🚀 Listeners TCP Iniciados. Aguardando estabilização...", "SISTEMA");
            await Task.Delay(4000);

            // Iterates a copy because a failing NR_FAB reply replaces _clientesAtivos while this
            // loop may still be running.
            foreach (var cli in _clientesAtivos.ToList())
            {
                if (cli.IsConectado())
                {
                    Logger.Gravar($"[{cli.Ip}] 🔐 Solicitando validação de Hardware...", "CONFIG");
                    await cli.EnviarAsync(GerarPacoteHex("01+RC+00+NR_FAB"));
                }
            }

            await Task.Delay(2000);
        }

        /// <summary>
        /// For each connected, non-blacklisted client, up to 3 attempts. Each attempt clears the
        /// confirmation flag, sends, and polls the flag every 50 ms for up to 2500 ms, so the worst
        /// case is about 7.5 s per device. A failed socket send waits 200 ms and counts as an
        /// attempt. No result is returned to the caller.
        /// </summary>
        private async Task EnviarComandoGenericoComConfirmacao(string comandoHex, string descricaoLog)
        {
            byte[] pacote = GerarPacoteHex(comandoHex);
            foreach (var cli in _clientesAtivos.ToList())
            {
                if (_blacklistedIps.ContainsKey(cli.Ip) || !cli.IsConectado()) continue;

                bool sucesso = false;
                for (int i = 0; i < 3; i++)
                {
                    _confirmacoesPorIp[cli.Ip] = false;
                    if (!await cli.EnviarAsync(pacote)) { await Task.Delay(200); continue; }
                    for (int wait = 0; wait < 2500; wait += 50)
                    {
                        if (_confirmacoesPorIp.TryGetValue(cli.Ip, out bool ok) && ok) { sucesso = true; break; }
                        await Task.Delay(50);
                    }
                    if (sucesso) break;
                }
            }
        }

        private async Task EnviarMensagemBloqueioAsync(string textoExtra)
        {
            // textoExtra goes inside the second bracketed line, right after its fixed text;
            // start-up passes an empty string.
            string comandoHex = "01+EC+00+BLOQ_MSG_LN1[Acesso Negado]BLOQ_MSG_LN2[Valide no Caixa" + textoExtra + "]";
            await EnviarComandoGenericoComConfirmacao(comandoHex, "Mensagem Padrão");
        }

        /// <summary>
        /// Rebuilds what each device should hold from the folder. It clears the file caches so the
        /// next watcher pass rereads everything, drains the queues and failure buffers, reads every
        /// non-expired XML once, and computes one status per matrícula known to any device. A
        /// status is queued only where it differs from the last confirmed one. XML ids absent from
        /// every device table are not considered here.
        /// </summary>
        private async Task RestaurarEstadoDosCartoesAsync()
        {
            lock (_lockCacheArq) { _cacheUltimaModificacao.Clear(); _idsPorArquivoCache.Clear(); }
            _validadeAvaliadaEm = DateTime.MinValue;
            var agora = DateTime.Now;

            foreach (var ip in _bancosPorIp.Keys)
            {
                // Pending updates from before the restore are discarded, because the restore
                // recomputes every status from the disk.
                if (_filasPorIp.TryGetValue(ip, out var fila)) while (fila.TryDequeue(out _)) { }
                if (_bufferDeFalhaPorIp.TryGetValue(ip, out var buffer)) buffer.Clear();
                _acumuladoresPorIp[ip] = 0;
            }

            // Lê numa única passada todos os XMLs ainda dentro da tolerância.
            var arquivos = Directory.GetFiles(_config.PastaMonitorada, "*.xml")
                .Where(f => f.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)).ToArray();
            // Holds (id, evento) rows from every non-expired file. The extra EndsWith check is
            // needed because a three-letter extension pattern in Directory.GetFiles also matches
            // longer extensions that begin with it. A file whose read fails returns null and
            // contributes no rows.
            var leituras = new List<(string id, string evento)>();
            foreach (var arq in arquivos)
            {
                if (!RegraStatus.Expirado(arq, _config))
                {
                    var dados = LerDadosDoXml(arq);
                    if (dados != null) leituras.AddRange(dados);
                }
            }

            var todasMatriculas = new HashSet<string>();
            foreach (var catraca in _bancosPorIp.Values) foreach (var mat in catraca.Keys) todasMatriculas.Add(mat);

            int envios = 0;
            foreach (var matricula in todasMatriculas)
            {
                var registros = leituras.Where(x => x.id == matricula).ToList();
                // A matrícula with no fresh rows is passed as not found, and RegraStatus.Calcular
                // decides what that means under the current rules. Each matrícula scans the whole
                // row list, so the cost grows with matrículas times rows.
                string statusFinal = RegraStatus.Calcular(registros.Count > 0, registros.Any(x => RegraStatus.EhLiberacao(x.evento)), registros.Any(x => RegraStatus.EhBloqueio(x.evento)), _config);

                foreach (var ipCatraca in _bancosPorIp.Keys)
                {
                    if (_blacklistedIps.ContainsKey(ipCatraca)) continue;
                    if (!_bancosPorIp[ipCatraca].TryGetValue(matricula, out string rfidReal)) continue;

                    bool precisaEnviar = true;
                    string chaveStatus = $"{ipCatraca}_{matricula}";
                    // Nothing is sent when the device's known status already equals the computed
                    // one. After a reload the confirmed statuses come straight from the device's
                    // table, so only real differences are sent.
                    if (_ultimoStatusConfirmadoIp.TryGetValue(chaveStatus, out string ultimoStsConf) && ultimoStsConf == statusFinal) precisaEnviar = false;

                    if (precisaEnviar)
                    {
                        _filasPorIp[ipCatraca].Enqueue((matricula, rfidReal, statusFinal));
                        envios++;
                    }
                }
            }

            // One worker is started per device that has queued items. DispararFilaDeEnvio ignores
            // the call if a worker is already running.
            foreach (var ip in _bancosPorIp.Keys) if (_filasPorIp.TryGetValue(ip, out var fq) && fq.Count > 0) DispararFilaDeEnvio(ip);

            // Records the restore instant, which the silent initial reads in
            // IniciarMonitoramentoArquivos use as their expiry reference.
            _validadeAvaliadaEm = agora;
        }

        /// <summary>
        /// Starts four background loops that are not awaited: memory cleanup every 5 minutes, an
        /// external-config check plus the cleanup scheduler every 30 s, the watchdog, and the
        /// folder poll. Task.Delay with the token throws on cancellation, which ends each loop.
        /// </summary>
        private void IniciaLoopsDeManutencao(CancellationToken token)
        {
            Task.Run(async () => { while (!token.IsCancellationRequested) { await Task.Delay(TimeSpan.FromMinutes(5), token); ExecutarFaxinaDeMemoria(); } }, token);
            Task.Run(async () => { while (!token.IsCancellationRequested) { await Task.Delay(TimeSpan.FromSeconds(30), token); Configuracao.VerificarAlteracaoExterna(null); ExecutarAgendadorDeLimpeza(); } }, token);
            Task.Run(() => MonitorarWatchdog(token), token);
            Task.Run(() => MonitorarPastaPorPolling(token), token);
        }

        /// <summary>
        /// Runs the XML cleanup once on a matching day and minute. DayOfWeek casts Sunday to 0, and
        /// a null day list means every day. HorarioLimpezaXml must be in HH:mm form with leading
        /// zeros, so "03:00" can match but "3:00" never does. With "03:00" and ticks at 03:00:10
        /// and 03:00:40, the first tick runs the cleanup and the second sees today's date already
        /// stored.
        /// </summary>
        private void ExecutarAgendadorDeLimpeza()
        {
            try
            {
                if (!_config.LimpezaAutomaticaXml || string.IsNullOrEmpty(_config.HorarioLimpezaXml)) return;
                int diaSemana = (int)DateTime.Now.DayOfWeek;
                if (_config.DiasLimpezaXml != null && !_config.DiasLimpezaXml.Contains(diaSemana)) return;

                string horaMinutoAtual = DateTime.Now.ToString("HH:mm");
                string dataAtual = DateTime.Now.ToString("yyyy-MM-dd");

                if (horaMinutoAtual == _config.HorarioLimpezaXml && _ultimoDiaLimpo != dataAtual)
                {
                    _ultimoDiaLimpo = dataAtual;
                    Logger.Gravar($"🧹 Iniciando limpeza agendada de ficheiros XML (Agendamento para {horaMinutoAtual})...", "SISTEMA");
                    LimparTodosXmlsDaPasta();
                }
            }
            catch { }
        }

        /// <summary>
        /// Deletes every XML in the folder. Cache entries are removed before each delete, so the
        /// watcher's Deleted event finds no ids for the file and triggers no reevaluation. The ids
        /// collected from those entries are passed to ReavaliarAposExclusaoPropria instead. A file
        /// that fails to delete is skipped and not counted.
        /// </summary>
        public void LimparTodosXmlsDaPasta()
        {
            try
            {
                if (!Directory.Exists(_config.PastaMonitorada)) return;
                var arquivos = Directory.GetFiles(_config.PastaMonitorada, "*.xml");
                int apagados = 0;
                var idsEnvolvidos = new HashSet<string>();
                foreach (var arq in arquivos)
                {
                    try
                    {
                        lock (_lockCacheArq)
                        {
                            if (_idsPorArquivoCache.TryGetValue(arq, out var idsArq)) idsEnvolvidos.UnionWith(idsArq);
                            _cacheUltimaModificacao.Remove(arq); _idsPorArquivoCache.Remove(arq);
                        }
                        File.Delete(arq);
                        apagados++;
                    }
                    catch { }
                }
                Logger.Gravar($"✅ Limpeza concluída! {apagados} ficheiros XML removidos da pasta.", "SUCESSO");
                ReavaliarAposExclusaoPropria(idsEnvolvidos, "limpeza dos XMLs");
            }
            catch (Exception ex) { Logger.Gravar("❌ Erro ao limpar pasta de XMLs: " + ex.Message, "ERRO"); }
        }

        /// <summary>
        /// The 1 s wait after stopping gives the stopped clients a pause before new ones are
        /// created for the same IPs.
        /// </summary>
        private async Task PararSistemaAsync()
        {
            if (_clientesAtivos.Count > 0)
            {
                Logger.Gravar("🛑 Parando sistema...", "SISTEMA");
                foreach (var c in _clientesAtivos) c.Parar();
                _clientesAtivos.Clear();
            }
            if (_watcher != null) { _watcher.EnableRaisingEvents = false; _watcher.Dispose(); _watcher = null; }
            await Task.Delay(1000);
        }

        /// <summary>
        /// Public reload entry point. A second call while one is running returns immediately.
        /// Unlike start-up, it clears the confirmed statuses, so they are rebuilt from each
        /// device's table during sync; it also does not send the blocked message or touch the hosts
        /// name. There is no catch, so exceptions reach the caller after the finally block has
        /// reset the re-entry flag.
        /// </summary>
        public async Task RecarregarConfigAsync()
        {
            if (_sistemaReiniciando) return;
            _sistemaReiniciando = true;

            try
            {
                _cargaInicialConcluida = false;
                Logger.Gravar("🔄 REINICIANDO SERVIÇOS PELA CONFIG...", "SISTEMA");
                await PararSistemaAsync();
                await Task.Delay(2000);

                // Introduz um contexto limpo para o status dos cartões ao reiniciar
                _ultimoStatusConfirmadoIp.Clear();
                _blacklistedIps.Clear();
                _bancosPorIp.Clear();
                _filasPorIp.Clear();
                _bufferDeFalhaPorIp.Clear();
                _filasSyncPorIp.Clear();

                _config = Configuracao.Carregar();
                AplicarModoDev();
                Logger.Gravar("⚙️ Regras em vigor: " + Configuracao.ResumoRegras(_config), "AUDITORIA");

                foreach (var catraca in _config.Catracas)
                {
                    _bancosPorIp[catraca.Ip] = new ConcurrentDictionary<string, string>();
                    _filasPorIp[catraca.Ip] = new ConcurrentQueue<(string, string, string)>();
                    _bufferDeFalhaPorIp[catraca.Ip] = new List<(string, string, string)>();
                    _filasSyncPorIp[catraca.Ip] = new ConcurrentQueue<string>();
                    _processandoFilaPorIp[catraca.Ip] = false;
                    _confirmacoesPorIp[catraca.Ip] = false;
                    _acumuladoresPorIp[catraca.Ip] = 0;
                }

                await IniciarListenersTcp();

                foreach (var catraca in _config.Catracas)
                {
                    var cli = _clientesAtivos.FirstOrDefault(c => c.Ip == catraca.Ip);
                    if (cli != null && cli.IsConectado())
                    {
                        await TentarSincronizarBaseEspecifica(cli);
                        int nsrGravado = LerNsrGravado(catraca.Ip); // antes do RQ: a resposta dele já regrava o NSR
                        int nsrAtual = await ObterNsrComSocketPrincipal(cli);
                        if (nsrAtual > 0)
                        {
                            _ultimoNsrPorIp[catraca.Ip] = nsrAtual.ToString();
                            AtualizarNsrGravado(catraca.Ip, nsrAtual);
                            // Catch-up range. The default rescans the last four events; when the
                            // device has moved past the saved NSR, it starts right after it. Saved
                            // 200, current 230: start 201, count 30. Saved 0, current 230: start
                            // 227, count 4.
                            int nsrInicio = Math.Max(1, nsrAtual - 3);
                            if (nsrGravado > 0 && nsrAtual > nsrGravado) nsrInicio = nsrGravado + 1;
                            int diferenca = nsrAtual - nsrInicio + 1;
                            await ColetarRegistrosPeriodoQuedaAsync(cli, diferenca, nsrInicio.ToString());
                        }
                    }
                }

                try { await RestaurarEstadoDosCartoesAsync(); } catch (Exception ex) { Logger.Gravar("❌ Falha ao restaurar o estado dos cartões: " + ex.Message, "ERRO"); }
                _cargaInicialConcluida = true;
                IniciarMonitoramentoArquivos();
                Logger.Gravar("✅ Serviço Reiniciado e Regras Aplicadas.", "SUCESSO");
            }
            finally { _sistemaReiniciando = false; }
        }

        /// <summary>
        /// Up to 3 sync attempts 3 s apart. Exceptions are logged and counted as failed attempts,
        /// and after the third failure the device keeps whatever its table holds.
        /// </summary>
        private async Task TentarSincronizarBaseEspecifica(ClientTcp cli)
        {
            bool sucessoSync = false; int tentativas = 0;
            while (!sucessoSync && tentativas < 3)
            {
                try { sucessoSync = await SincronizarBaseDeDadosComSocketPrincipal(cli); }
                catch (Exception ex) { Logger.Gravar($"❌ Sync [{cli.Ip}] falhou: " + ex.Message, "ERRO"); }

                if (!sucessoSync)
                {
                    tentativas++;
                    if (tentativas < 3) await Task.Delay(3000); else Logger.Gravar($"❌ Sync [{cli.Ip}] abandonado.", "ERRO");
                }
            }
        }

        /// <summary>
        /// Request-and-reply over the device's main socket: the receive callback routes RQ and RCAR
        /// replies into filaSync, and this loop polls that queue. Step 1 asks for the card total (3
        /// tries of up to 5 s each). Step 2 empties the local table. Step 3 pages through the cards
        /// 10 at a time. It returns false if the total or any page cannot be obtained, which leaves
        /// a partial table.
        /// </summary>
        private async Task<bool> SincronizarBaseDeDadosComSocketPrincipal(ClientTcp cli)
        {
            if (!_filasSyncPorIp.TryGetValue(cli.Ip, out var filaSync)) return false;
            try
            {
                // --- 1. Sincroniza a captura do TOTAL de registros no equipamento ---
                var pctRq = GerarPacoteHex("01+RQ+00+C");
                int totalNaCatraca = 0; bool rqSucesso = false;

                for (int t = 0; t < 3; t++)
                {
                    // Drains first so a late reply to an earlier request is not taken as the
                    // answer to this one.
                    while (filaSync.TryDequeue(out _)) { } // Limpa buffer de sujeira anterior antes de enviar
                    await cli.EnviarAsync(pctRq);

                    string respRQ = string.Empty;
                    for (int w = 0; w < 50; w++)
                    {
                        // Replies without "+C]" are dequeued and dropped. The total is the first
                        // run of digits after the last ']', so a reply ending in "+C]37" gives 37.
                        // If no digits are found, the total stays 0 and the table stays empty.
                        if (filaSync.TryDequeue(out respRQ) && respRQ.Contains("+C]"))
                        {
                            var match = Regex.Match(respRQ.Split(']').Last(), @"\d+");
                            int.TryParse(match.Value, out totalNaCatraca);
                            rqSucesso = true;
                            break;
                        }
                        await Task.Delay(100);
                    }
                    if (rqSucesso) break;
                }

                if (!rqSucesso) return false;

                // --- 2. Reseta o banco de dados em RAM ---
                var bancoLocal = _bancosPorIp[cli.Ip];
                bancoLocal.Clear();
                if (totalNaCatraca <= 0) return true;

                // --- 3. Extrai os cartões em lote ---
                int indice = 0;
                while (true)
                {
                    // Paging stops once the table holds as many distinct matrículas as the device
                    // reported. With a total of 25, pages at indices 0, 10 and 20 fill it and the
                    // loop ends. Duplicate or zero matrículas keep the count short, in which case
                    // the end code or the index cap ends the loop.
                    if (totalNaCatraca - bancoLocal.Count <= 0) break;

                    bool loteSucesso = false;
                    for (int t = 0; t < 3; t++)
                    {
                        while (filaSync.TryDequeue(out _)) { }
                        string comando = $"01+RCAR+00+10]{indice}";
                        await cli.EnviarAsync(GerarPacoteHex(comando));

                        string respCAR = string.Empty;
                        for (int w = 0; w < 30; w++)
                        {
                            if (filaSync.TryDequeue(out respCAR))
                            {
                                // The end code is tested before the generic RCAR+ match because
                                // both contain RCAR+. Setting the index to 999999 ends paging
                                // after this page.
                                if (respCAR.Contains("RCAR+012") || respCAR.Contains("RCAR+12"))
                                {
                                    loteSucesso = true;
                                    indice = 999999;
                                    break;
                                }
                                else if (respCAR.Contains("RCAR+"))
                                {
                                    ProcessarBlocoRegistrosIsolado(respCAR, bancoLocal, cli.Ip);
                                    loteSucesso = true;
                                    break;
                                }
                            }
                            await Task.Delay(100);
                        }
                        if (loteSucesso) break;
                    }

                    if (!loteSucesso) return false;

                    // Pages advance by 10. Paging stops after index 20000, a cap of about 2000
                    // pages.
                    if (indice < 999999) indice += 10;
                    if (indice >= 999999 || indice > 20000) break;

                    await Task.Delay(50);
                }
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Parses one RCAR page. Records start after "+[" (skipping its two characters) or at "[0"
        /// and are separated by "][". Within a record, fields are split on '['. Field 0 is the
        /// matrícula with leading zeros removed, field 3 is the status (kept only if "0" or "1",
        /// otherwise "1"), and field 17 is the RFID (kept only if all digits, with leading zeros
        /// removed, otherwise "0"). For example, "00042[a[b[0..." gives matrícula 42 with status 0.
        /// Parse errors drop the rest of the page silently.
        /// </summary>
        private void ProcessarBlocoRegistrosIsolado(string resp, ConcurrentDictionary<string, string> bancoLocal, string ipTarget)
        {
            try
            {
                int startIdx = resp.IndexOf("+[");
                if (startIdx == -1) startIdx = resp.IndexOf("[0");
                if (startIdx == -1) return;

                string dados = resp.Substring(startIdx + (resp[startIdx] == '+' ? 2 : 0));
                string[] itens = dados.Split(new[] { "][" }, StringSplitOptions.RemoveEmptyEntries);

                foreach (var item in itens)
                {
                    int brL = item.IndexOf('[');
                    if (brL != -1)
                    {
                        string matricula = item.Substring(0, brL).TrimStart('0');
                        if (string.IsNullOrEmpty(matricula)) matricula = "0";

                        string[] campos = item.Split('[');

                        string statusAtual = "1";
                        if (campos.Length > 3 && !string.IsNullOrWhiteSpace(campos[3]))
                        {
                            string val = campos[3].Trim();
                            if (val == "0" || val == "1") statusAtual = val;
                        }

                        string rfidReal = "0";
                        if (campos.Length > 17)
                        {
                            string rfidCampo = campos[17].Trim();
                            if (Regex.IsMatch(rfidCampo, @"^\d+$"))
                            {
                                rfidCampo = rfidCampo.TrimStart('0');
                                if (!string.IsNullOrEmpty(rfidCampo)) rfidReal = rfidCampo;
                            }
                        }

                        // Records with matrícula 0 are skipped. Each stored record also sets the
                        // confirmed status, so the device's own state becomes the baseline for
                        // later comparisons.
                        if (matricula != "0")
                        {
                            bancoLocal[matricula] = rfidReal;
                            _ultimoStatusConfirmadoIp[ipTarget + "_" + matricula] = statusAtual;
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Resolves a received id against one device's table, first as a matrícula key and then as
        /// an RFID value. With table {42: 1234567}, input "0042" and input "1234567" both give (42,
        /// 1234567). A stored empty RFID is returned as "N/D". Not found, or an unknown device,
        /// gives ("0", "0"). The RFID lookup scans every entry.
        /// </summary>
        private (string matricula, string rfid) BuscarNoCacheIsolado(string dadoRecebido, string ipCatraca)
        {
            string busca = dadoRecebido.Trim().TrimStart('0');
            if (string.IsNullOrEmpty(busca) || busca == "0") return ("0", "0");

            if (_bancosPorIp.TryGetValue(ipCatraca, out var bancoDaCatraca))
            {
                if (bancoDaCatraca.TryGetValue(busca, out string? rfidVinculado)) return (busca, string.IsNullOrEmpty(rfidVinculado) ? "N/D" : rfidVinculado);
                var valueMatch = bancoDaCatraca.FirstOrDefault(x => x.Value == busca);
                if (!string.IsNullOrEmpty(valueMatch.Key)) return (valueMatch.Key, busca);
            }

            return ("0", "0");
        }

        /// <summary>
        /// Only sends the RR request, with the count and the starting NSR. The events arrive later
        /// through the receive callback, which hands RR replies to ProcessarRegistrosRecuperados,
        /// so nothing is awaited here beyond the send.
        /// </summary>
        private async Task ColetarRegistrosPeriodoQuedaAsync(ClientTcp cli, int quantidade, string ultimoNsr)
        {
            Logger.Gravar($"[{cli.Ip}] 🔍 Coletando {quantidade} novos registros a partir do NSR {ultimoNsr}...", "WATCHDOG");
            var comandoRR = GerarPacoteHex($"01+RR+00+T]{quantidade}]{ultimoNsr}");
            await cli.EnviarAsync(comandoRR);
        }

        /// <summary>
        /// Reads every XML, expired ones included, and returns the newest file creation time among
        /// those containing the id. It returns null when no file matches, the folder is missing, or
        /// anything throws.
        /// </summary>
        private DateTime? ObterDataCriacaoXmlDaComanda(string idComanda)
        {
            try
            {
                if (!Directory.Exists(_config.PastaMonitorada)) return null;
                var arquivos = Directory.GetFiles(_config.PastaMonitorada, "*.xml")
                                        .Where(f => f.EndsWith(".xml", StringComparison.OrdinalIgnoreCase));

                DateTime? maisRecenteDataCriacao = null;
                foreach (var arq in arquivos)
                {
                    var lista = LerDadosDoXml(arq);
                    if (lista != null && lista.Any(x => x.id == idComanda))
                    {
                        DateTime dataCriacao = File.GetCreationTime(arq);
                        if (maisRecenteDataCriacao == null || dataCriacao > maisRecenteDataCriacao.Value)
                        {
                            maisRecenteDataCriacao = dataCriacao;
                        }
                    }
                }
                return maisRecenteDataCriacao;
            }
            catch { return null; }
        }

        /// <summary>
        /// Scans RR replies for records of NSR, event code, id and dd/MM/yyyy HH:mm:ss time. Code
        /// 81 events with a parsed time lead to deletion only when the event is no earlier than the
        /// newest matching XML's creation time minus the margin (15 minutes if unset or not
        /// positive). With a file created at 10:00 and a 15-minute margin, an event at 09:50
        /// qualifies and one at 09:40 does not. Code 32 events are only logged.
        /// </summary>
        private void ProcessarRegistrosRecuperados(string dados, string ipCatraca)
        {
            try
            {
                int margem = (_config.MargemRecuperacaoMinutos > 0) ? _config.MargemRecuperacaoMinutos : 15;
                var eventos = Regex.Matches(dados, @"(\d+)\[(081|81|032|32)\[(\d+)\[(\d{2}/\d{2}/\d{4} \d{2}:\d{2}:\d{2})");

                foreach (Match m in eventos)
                {
                    string cod = m.Groups[2].Value;
                    string idBruto = m.Groups[3].Value.TrimStart('0');
                    if (string.IsNullOrEmpty(idBruto)) idBruto = "0";
                    DateTime dh = DateTime.MinValue;
                    bool parseOk = DateTime.TryParseExact(m.Groups[4].Value, "dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out dh);

                    var (matricula, _) = BuscarNoCacheIsolado(idBruto, ipCatraca);
                    string idComanda = matricula != "0" ? matricula : idBruto;

                    if (cod == "081" || cod == "81")
                    {
                        if (parseOk)
                        {
                            bool saidaDentroDaMargem = false;
                            var dataCriacaoXml = ObterDataCriacaoXmlDaComanda(idComanda);
                            if (dataCriacaoXml != null)
                            {
                                if (dh >= dataCriacaoXml.Value.AddMinutes(-margem))
                                    saidaDentroDaMargem = true;
                            }

                            if (saidaDentroDaMargem)
                            {
                                Logger.Gravar($"[{ipCatraca}] ⏱️ Evento offline (Saída) validado às {dh:HH:mm:ss}! Analisando exclusão da comanda {idComanda}...", "SISTEMA");
                                RemoverComandaLixoPosQueda(idComanda);
                            }
                        }
                    }
                    else if (cod == "032" || cod == "32")
                    {
                        Logger.Gravar($"[{ipCatraca}] ℹ️ Evento offline (Acesso Negado) ignorado para a comanda {idComanda}.", "DEBUG");
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Does nothing unless DeletarXmlAoSair is on. It gathers every file, expired or not,
        /// holding the id and classifies its rows by its own test: events starting with L or equal
        /// to "1" count as release, and events starting with C or equal to "0" count as block. With
        /// PriorizarLiberacao any release allows deletion; otherwise it needs a release and no
        /// block. For example, a file with both L and C and no priority aborts with a warning.
        /// </summary>
        private void RemoverComandaLixoPosQueda(string idComanda)
        {
            if (!_config.DeletarXmlAoSair) return;
            idComanda = idComanda.Trim().TrimStart('0');
            if (string.IsNullOrEmpty(idComanda)) idComanda = "0";

            try
            {
                if (!Directory.Exists(_config.PastaMonitorada)) return;
                var arquivos = Directory.GetFiles(_config.PastaMonitorada, "*.xml")
                                        .Where(f => f.EndsWith(".xml", StringComparison.OrdinalIgnoreCase));

                bool temLiberacaoRemanescente = false;
                bool temBloqueioRemanescente = false;
                var arquivosParaDeletar = new List<string>();

                foreach (var arq in arquivos)
                {
                    var lista = LerDadosDoXml(arq);
                    if (lista != null && lista.Any(x => x.id == idComanda))
                    {
                        arquivosParaDeletar.Add(arq);
                        foreach (var item in lista.Where(x => x.id == idComanda))
                        {
                            string eventoStr = item.evento.ToUpper();
                            if (eventoStr.StartsWith("L") || eventoStr == "1") temLiberacaoRemanescente = true;
                            if (eventoStr.StartsWith("C") || eventoStr == "0") temBloqueioRemanescente = true;
                        }
                    }
                }

                bool deveDeletarRealmente = false;
                if (_config.PriorizarLiberacao)
                    deveDeletarRealmente = temLiberacaoRemanescente; // Priorizando liberação, qualquer L basta para excluir
                else
                    deveDeletarRealmente = temLiberacaoRemanescente && !temBloqueioRemanescente; // Caso contrário, só exclui com L e sem C no disco

                if (deveDeletarRealmente && arquivosParaDeletar.Count > 0)
                {
                    foreach (var arq in arquivosParaDeletar)
                    {
                        // Both the ignore entry and the cache removal are set before the delete.
                        // With the cached ids gone, the watcher's Deleted event has nothing to
                        // reevaluate for this file.
                        lock (_lockLista) { _idsIgnorarDelecao[idComanda] = DateTime.Now; }
                        lock (_lockCacheArq) { _cacheUltimaModificacao.Remove(arq); _idsPorArquivoCache.Remove(arq); }
                        try
                        {
                            File.Delete(arq);
                            Logger.Gravar("🗑️ Sujeira removida pós-queda: " + Path.GetFileName(arq), "SUCESSO");
                        }
                        catch { }
                    }
                    ReavaliarAposExclusaoPropria(new[] { idComanda }, "saída registrada durante a queda");
                }
                else if (arquivosParaDeletar.Count > 0)
                {
                    Logger.Gravar("⚠️ Exclusão pós-queda da comanda " + idComanda + " abortada (Conflito de Regras L/C).", "AVISO");
                }
            }
            catch { }
        }

        /// <summary>
        /// Receive callback for one device, called with each message from its ClientTcp. The order
        /// of the checks matters: synthetic SYS_ notices come first, then sync replies (routed only
        /// to the sync queue), orphan fragments, and NSR replies. Those all return early. Other
        /// messages can match several of the later blocks in turn. Disk work is moved to pool
        /// tasks.
        /// </summary>
        private void ProcessarGiroRecebido(string dados, string ipCatraca)
        {
            if (dados == "SYS_DESCONECTADO")
            {
                // Disconnects during start-up are ignored. Otherwise the outage start is read from
                // the last_online file, which the watchdog keeps current while the device is up.
                if (!_cargaInicialConcluida) return;
                DateTime inicioQueda = ObterInicioDaQueda(ipCatraca);
                _inicioQuedaPorIp[ipCatraca] = inicioQueda;
                Logger.Gravar($"[{ipCatraca}] 📉 Queda de rede registrada. Último sinal vital: {inicioQueda:HH:mm:ss}. Aguardando retorno...", "WATCHDOG");
                return;
            }
            else if (dados == "SYS_RECONECTADO")
            {
                if (!_cargaInicialConcluida) return;
                if (!_inicioQuedaPorIp.ContainsKey(ipCatraca)) _inicioQuedaPorIp[ipCatraca] = ObterInicioDaQueda(ipCatraca);
                Logger.Gravar($"[{ipCatraca}] 🔌 Retorno de rede capturado em tempo real! Preparando inspeção...", "WATCHDOG");
                // Reconnection only flags the device. The watchdog performs the recovery, and
                // until it clears the flag the queue worker parks its batches in the failure
                // buffer.
                _catracasPendentesSync[ipCatraca] = true;
                return;
            }

            // Card-table and count replies must reach only the synchronous sync loop, so they
            // return before the ECAR and REON parsing below.
            if (dados.Contains("RCAR+") || dados.Contains("+C]"))
            {
                if (_filasSyncPorIp.TryGetValue(ipCatraca, out var filaSync)) filaSync.Enqueue(dados);
                return;
            }

            if (dados.StartsWith("SYS_FRAGMENTO_ORFAO]"))
            {
                // Takes the digits after the marker as the id. The lookup and file deletion run on
                // a pool task because LerDadosDoXml can sleep up to 500 ms per retry, and the
                // callback thread should not wait on disk.
                var m = Regex.Match(dados, Regex.Escape("SYS_FRAGMENTO_ORFAO]") + @"(\d+)");
                if (m.Success)
                {
                    string idFragmento = m.Groups[1].Value.TrimStart('0');
                    if (string.IsNullOrEmpty(idFragmento)) idFragmento = "0";
                    Logger.Gravar($"[{ipCatraca}] 🧩 Fragmento órfão identificado como saída pendente. ID: {idFragmento}. Tentando resolver...", "AVISO");
                    if (idFragmento != "0" && _cargaInicialConcluida)
                    {
                        Task.Run(() =>
                        {
                            try
                            {
                                var (mat, rfid) = BuscarNoCacheIsolado(idFragmento, ipCatraca);
                                string cId = mat != "0" ? mat : idFragmento;
                                // A resolved RFID of "0" or "N/D" is treated as unknown, and the
                                // raw fragment id is then passed as the alternative id to match
                                // against XML rows.
                                string cRf = rfid != "0" && rfid != "N/D" ? rfid : "";
                                Logger.Gravar($"[{ipCatraca}] 🏃 SAÍDA (Frag. Órfão)! Comanda: {cId} [RFID: {(string.IsNullOrEmpty(cRf) ? idFragmento : cRf)}]", "SAIDA");
                                ApagarXmlDaComanda(cId, cRf.Length > 0 ? cRf : idFragmento);
                            }
                            catch { }
                        });
                    }
                }
                return;
            }

            if (dados.Contains("+R]") || dados.Contains("R]"))
            {
                // NSR replies go both to the sync queue (where ObterNsrComSocketPrincipal may be
                // waiting) and to memory and the NSR file. For example, "...R]1542" stores 1542.
                if (_filasSyncPorIp.TryGetValue(ipCatraca, out var filaSync)) filaSync.Enqueue(dados);
                var matcher = Regex.Match(dados, @"R\](\d+)");
                if (matcher.Success)
                {
                    int nsrReceb = int.Parse(matcher.Groups[1].Value);
                    _ultimoNsrPorIp[ipCatraca] = matcher.Groups[1].Value;
                    AtualizarNsrGravado(ipCatraca, nsrReceb);
                    _rqRecebidoPorIp[ipCatraca] = true;
                }
                return;
            }

            if (dados.Contains("01+RH+") || dados.Contains("RH+")) _rhRecebidoPorIp[ipCatraca] = true;
            // Beyond this point, messages from blacklisted devices are dropped.
            if (_blacklistedIps.ContainsKey(ipCatraca)) return;

            if (dados.Contains("+RR+") || (dados.Contains("RR+") && dados.Contains("[")))
            {
                // RR event dumps are parsed on a pool task. There is no return, so the same
                // message still passes through the checks below.
                Task.Run(() => ProcessarRegistrosRecuperados(dados, ipCatraca));
            }

            // ECAR replies containing "000+" carry one result per card in the fifth '+' field.
            // Everything except digits and ']' is removed and the rest is split on ']'. A payload
            // of 0]0] means all accepted and sets the confirmation. A 180 anywhere records "180",
            // which makes the sender stop waiting. An empty result list confirms nothing.
            if (dados.Contains("ECAR"))
            {
                if (dados.Contains("000+"))
                {
                    string[] parts = dados.Split('+');
                    if (parts.Length >= 5)
                    {
                        string payload = parts[4];
                        payload = Regex.Replace(payload, @"[^0-9\]]", "");
                        string[] resultados = payload.Split(new[] { ']' }, StringSplitOptions.RemoveEmptyEntries);

                        bool todosOk = resultados.Length > 0 && resultados.All(r => r == "0");
                        bool encontrou180 = resultados.Any(r => r == "180");

                        if (todosOk)
                        {
                            _confirmacoesPorIp[ipCatraca] = true;
                            _resultadoEcarPorIp[ipCatraca] = "0";
                        }
                        else if (encontrou180)
                        {
                            _resultadoEcarPorIp[ipCatraca] = "180";
                            Logger.Gravar($"[{ipCatraca}] ⚠️ A catraca retornou Erro 180 (Não encontrado) em alguns cartões do lote.", "AVISO");
                        }
                        else
                        {
                            Logger.Gravar($"[{ipCatraca}] ⚠️ A catraca rejeitou cartões. Resposta: {payload}", "ERRO");
                        }
                    }
                    else
                    {
                        // When the ECAR reply has fewer fields, or lacks "000+", a plain substring
                        // test on "+0" or "OK" decides.
                        if (dados.Contains("+0") || dados.Contains("OK")) { _confirmacoesPorIp[ipCatraca] = true; _resultadoEcarPorIp[ipCatraca] = "0"; }
                    }
                }
                else
                {
                    if (dados.Contains("+0") || dados.Contains("OK")) { _confirmacoesPorIp[ipCatraca] = true; _resultadoEcarPorIp[ipCatraca] = "0"; }
                    else if (dados.Contains("+180") || dados.Contains("180]")) { _resultadoEcarPorIp[ipCatraca] = "180"; }
                }
            }

            if (dados.Contains("+EC+") || dados.Contains("EC+"))
            {
                // Acknowledgement for message commands such as the blocked-access text.
                // EnviarComandoGenericoComConfirmacao waits on this flag.
                if (dados.Contains("+0") || dados.Contains("OK") || dados.Contains("000>")) _confirmacoesPorIp[ipCatraca] = true;
            }

            // Validates the device from the first bracketed NR_FAB field, keeping only its digits.
            // At least 4 digits are needed before the prefix is checked. On a mismatch with
            // blocking enabled, the device is blacklisted, its client is stopped and removed, and
            // the method returns. With blocking disabled, the mismatch is only logged and
            // communication continues.
            if (dados.Contains("NR_FAB["))
            {
                try
                {
                    int startIdx = dados.IndexOf("NR_FAB[") + 7;
                    string brutoFab = dados.Substring(startIdx);
                    string firmwareRecebido = Regex.Replace(brutoFab.Split(']')[0], @"[^0-9]", "");
                    if (firmwareRecebido.Length >= 4)
                    {
                        bool hardwareEOficial = firmwareRecebido.StartsWith(PREFIXO_HARDWARE_OFICIAL);
                        Logger.Dev($"[{ipCatraca}] NR_FAB={firmwareRecebido} oficial={hardwareEOficial} bloqueioArmado={_config.BloquearHardwareNaoAutorizado}", "HARDWARE");
                        if (hardwareEOficial)
                        {
                            Logger.Gravar($"[{ipCatraca}] 🛡️ Autenticação SUCESSO", "SUCESSO");
                        }
                        else
                        {
                            Logger.Gravar($"[{ipCatraca}] Hardware incompatível", "AVISO");
                            if (_config.BloquearHardwareNaoAutorizado)
                            {
                                _blacklistedIps[ipCatraca] = 0;
                                var cliBlack = _clientesAtivos.FirstOrDefault(c => c.Ip == ipCatraca);
                                if (cliBlack != null) { cliBlack.Parar(); _clientesAtivos = _clientesAtivos.Where(c => c != cliBlack).ToList(); } // lista nova: quem percorre a antiga não quebra
                                Logger.Dev($"[{ipCatraca}] lista negra aplicada + Parar(): auto-reconexão encerrada", "HARDWARE");
                                return;
                            }
                            Logger.Dev($"[{ipCatraca}] trava desarmada: comunicação mantida", "HARDWARE");
                        }
                    }
                }
                catch (Exception ex) { Logger.Gravar("Erro na validação de segurança: " + ex.Message, "ERRO"); }
            }

            // REON access events are parsed on a pool task. The text from REON is split on ']':
            // the header code is the last '+' segment of part 0, the id is the digits of part 1
            // with leading zeros removed, and the direction is part 3. Code 32 is logged and
            // remembered, code 30 is only logged, and code 81 is a turn: direction "1" is logged
            // as an entry, and any other value deletes the comanda's XML as an exit.
            Task.Run(() =>
            {
                try
                {
                    if (dados.Contains("REON"))
                    {
                        int idx = dados.IndexOf("REON");
                        string cleanData = dados.Substring(idx);
                        var partes = cleanData.Split(']');

                        if (partes.Length >= 3)
                        {
                            string hdr = partes[0].Split('+').Last();
                            string cId = string.IsNullOrWhiteSpace(partes[1]) ? "0" : Regex.Replace(partes[1], @"[^0-9]", "").TrimStart('0');
                            string direcao = partes.Length > 3 ? partes[3] : "?";

                            if (hdr == "32")
                            {
                                var (mat, rf) = BuscarNoCacheIsolado(cId, ipCatraca);
                                Logger.Gravar($"[{ipCatraca}] 🍔 Acesso Negado (Com Consumo): {(mat != "0" ? mat : cId)} [RFID: {rf}]", "AVISO");
                                if (cId != "0")
                                {
                                    lock (_lockMemoria) { _ultimoCartaoOuMatricula = cId; _dataUltimaLeitura = DateTime.Now; }
                                }
                            }
                            else if (hdr == "30")
                            {
                                Logger.Gravar($"[{ipCatraca}] 🚫 Acesso Negado (Sem Cadastro). ID: {cId}", "AVISO");
                            }
                            else if (hdr == "81")
                            {
                                string cFinal = cId;
                                if (string.IsNullOrEmpty(cFinal) || cFinal == "0")
                                {
                                    // A turn without an id takes the card from the last code 32
                                    // read if it came less than 15 s earlier. Otherwise the turn
                                    // is logged without an id and nothing is deleted.
                                    if ((DateTime.Now - _dataUltimaLeitura).TotalSeconds < 15) { lock (_lockMemoria) { cFinal = _ultimoCartaoOuMatricula; } }
                                }

                                if (string.IsNullOrEmpty(cFinal) || cFinal == "0")
                                {
                                    Logger.Gravar($"[{ipCatraca}] 🔄 Giro {(direcao == "1" ? "Entrada" : "Saída")} sem ID.", "INFO");
                                    return;
                                }

                                var (mat, rf) = BuscarNoCacheIsolado(cFinal, ipCatraca);

                                if (direcao == "1")
                                {
                                    Logger.Gravar($"[{ipCatraca}] 🚶 ENTRADA! Comanda: {mat} [RFID: {rf}]", "INFO");
                                }
                                else
                                {
                                    Logger.Gravar($"[{ipCatraca}] 🏃 SAÍDA! Comanda: {mat} [RFID: {rf}]", "SAIDA");
                                    // The matrícula is used when the table resolves it, otherwise
                                    // the raw id. The resolved RFID is passed so files keyed by
                                    // the RFID also match.
                                    ApagarXmlDaComanda(mat != "0" ? mat : cFinal, rf);
                                }
                            }
                        }
                    }
                }
                catch { }
            });
        }

        /// <summary>
        /// Normalises both ids (leading zeros removed) before checking DeletarXmlAoSair, then
        /// deletes every XML with a row matching either one, recording the id that matched. For
        /// example, "0042" with RFID "001234567" becomes 42 and 1234567, and a file whose
        /// ID_COMANDA is 1234567 is deleted under 1234567. Each matched id is marked in the ignore
        /// list and removed from the cache before its delete. The inverted-logic reevaluation then
        /// runs on the ids collected.
        /// </summary>
        private void ApagarXmlDaComanda(string idComanda, string rfidAlternativo = "")
        {
            idComanda = idComanda.Trim().TrimStart('0');
            if (string.IsNullOrEmpty(idComanda)) idComanda = "0";
            rfidAlternativo = (rfidAlternativo ?? "").Trim().TrimStart('0');

            if (!_config.DeletarXmlAoSair) return;

            try
            {
                if (!Directory.Exists(_config.PastaMonitorada)) return;
                var arquivos = Directory.GetFiles(_config.PastaMonitorada, "*.xml")
                                        .Where(f => f.EndsWith(".xml", StringComparison.OrdinalIgnoreCase));
                bool sujeiraRemovida = false;
                var idsEnvolvidos = new HashSet<string>();

                foreach (var arq in arquivos)
                {
                    var lista = LerDadosDoXml(arq);
                    if (lista != null)
                    {
                        bool pertenceAComanda = idComanda != "0" && lista.Any(x => x.id == idComanda);
                        bool pertenceAoRfid = !string.IsNullOrEmpty(rfidAlternativo) && rfidAlternativo != "0" && lista.Any(x => x.id == rfidAlternativo);

                        if (pertenceAComanda || pertenceAoRfid)
                        {
                            sujeiraRemovida = true;
                            string idOriginal = pertenceAComanda ? idComanda : rfidAlternativo;
                            idsEnvolvidos.Add(idOriginal);

                            lock (_lockLista) { _idsIgnorarDelecao[idOriginal] = DateTime.Now; }
                            lock (_lockCacheArq) { _cacheUltimaModificacao.Remove(arq); _idsPorArquivoCache.Remove(arq); }

                            try
                            {
                                File.Delete(arq);
                                Logger.Gravar("🗑️ Deletado: " + Path.GetFileName(arq), "SUCESSO");
                            }
                            catch { }
                        }
                    }
                }
                // Runs even when nothing was deleted. An empty id set makes
                // ReavaliarAposExclusaoPropria return without work.
                ReavaliarAposExclusaoPropria(idsEnvolvidos, "saída registrada");
                if (!sujeiraRemovida)
                {
                    string msgFalha = (idComanda != "0" ? idComanda : "");
                    if (!string.IsNullOrEmpty(rfidAlternativo) && rfidAlternativo != "0") msgFalha += (msgFalha.Length > 0 ? " / RFID:" : "RFID:") + rfidAlternativo;
                    Logger.Gravar($"ℹ️ Saída da comanda {msgFalha} processada, mas XML não encontrado na pasta (já removido ou não existe).", "INFO");
                }
            }
            catch { }
        }

        /// <summary>
        /// Disposes any old watcher, creates the folder if missing, and reads every existing file
        /// silently with forced reads. That fills the timestamp, expiry and id caches without
        /// sending anything, since restore has already sent. A new watcher then feeds Created and
        /// Changed events to AgendarReavaliacao and Deleted events to ProcessarDelecaoArquivo.
        /// Renamed events have no handler; the one-second poll finds the new name as an unseen
        /// path.
        /// </summary>
        private void IniciarMonitoramentoArquivos()
        {
            if (_watcher != null) { _watcher.EnableRaisingEvents = false; _watcher.Dispose(); _watcher = null; }

            if (!Directory.Exists(_config.PastaMonitorada)) Directory.CreateDirectory(_config.PastaMonitorada);

            var arquivosIniciais = Directory.GetFiles(_config.PastaMonitorada, "*.xml").Where(f => f.EndsWith(".xml", StringComparison.OrdinalIgnoreCase));
            foreach (var arq in arquivosIniciais) AgendarReavaliacao(arq, forcarLeitura: true, silencioso: true);

            _watcher = new FileSystemWatcher(_config.PastaMonitorada, "*.xml");
            // 65536 bytes is the largest buffer FileSystemWatcher accepts. A larger buffer loses
            // fewer events when many files change at once.
            _watcher.InternalBufferSize = 65536;
            _watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite;

            _watcher.Created += (s, e) =>
            {
                if (e.FullPath.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)) AgendarReavaliacao(e.FullPath);
            };

            _watcher.Changed += (s, e) =>
            {
                if (e.FullPath.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)) AgendarReavaliacao(e.FullPath);
            };

            _watcher.Deleted += (s, e) =>
            {
                if (e.FullPath.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)) ProcessarDelecaoArquivo(e.FullPath);
            };

            _watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Decides whether a file needs work. It skips the file unless the read is forced, the
        /// last-write time changed, or the file crossed the tolerance limit, and it drops repeats
        /// within 1 s. A dropped event is not lost: the cache still holds the old timestamp, so the
        /// next poll sees the change again. It then rereads the ids and, unless silent, reevaluates
        /// both old and new ids. A file that had {41, 42} and now has {42, 43} reevaluates 41, 42
        /// and 43.
        /// </summary>
        private void AgendarReavaliacao(string caminhoArquivo, bool forcarLeitura = false, bool silencioso = false)
        {
            try
            {
                FileInfo fi = new FileInfo(caminhoArquivo);
                DateTime timestampAtual = fi.LastWriteTimeUtc;
                bool expiradoAgora = RegraStatus.Expirado(fi, _config);

                bool transicaoValidade = false;
                lock (_lockCacheArq)
                {
                    if (_cacheUltimaModificacao.TryGetValue(caminhoArquivo, out var cache))
                    {
                        transicaoValidade = cache.expirado != expiradoAgora;
                        if (!forcarLeitura && cache.modificacao == timestampAtual && !transicaoValidade)
                        {
                            Logger.Dev($"{Path.GetFileName(caminhoArquivo)}: sem alteração de conteúdo ou validade, descartado", "ARQUIVO");
                            return;
                        }
                    }
                }
                bool suprimidoPorDebounce = false;
                lock (_lockDebounce)
                {
                    if (_debounceEventos.TryGetValue(caminhoArquivo, out var last) && (DateTime.Now - last).TotalMilliseconds < 1000)
                        suprimidoPorDebounce = true;
                    else
                        _debounceEventos[caminhoArquivo] = DateTime.Now;
                }
                if (suprimidoPorDebounce)
                {
                    Logger.Dev($"{Path.GetFileName(caminhoArquivo)}: descartado por debounce (menos de 1s do evento anterior)", "ARQUIVO");
                    return;
                }

                var conteudo = LerDadosDoXml(caminhoArquivo);
                // A failed read returns before the cache is updated, so the old ids stay and the
                // next poll retries the file.
                if (conteudo == null)
                {
                    Logger.Dev($"{Path.GetFileName(caminhoArquivo)}: leitura falhou nas 8 tentativas, ciclo abortado", "ARQUIVO");
                    return;
                }

                var idsNoArquivo = new HashSet<string>();
                foreach (var x in conteudo) if (x.id != "0") idsNoArquivo.Add(x.id);

                // Silent initial reads store expiry as of the restore instant rather than now. A
                // file that crosses the limit afterwards then differs from the cached value on the
                // next poll and is handled as a transition.
                bool expiradoAvaliacao = silencioso ? RegraStatus.ExpiradoEm(fi, _config, _validadeAvaliadaEm) : expiradoAgora;
                var idsAntigos = new HashSet<string>();
                lock (_lockCacheArq)
                {
                    _cacheUltimaModificacao[caminhoArquivo] = (timestampAtual, expiradoAvaliacao);
                    if (_idsPorArquivoCache.TryGetValue(caminhoArquivo, out var antigo)) idsAntigos = antigo;
                    _idsPorArquivoCache[caminhoArquivo] = idsNoArquivo;
                }

                var impactados = new HashSet<string>(idsNoArquivo);
                impactados.UnionWith(idsAntigos);

                if (!silencioso && transicaoValidade && expiradoAgora)
                {
                    Logger.Gravar($"⏳ {Path.GetFileName(caminhoArquivo)} ultrapassou a tolerância de {_config.ToleranciaXmlHoras}h. Reavaliando {impactados.Count} comanda(s) pelas regras atuais.", "TOLERANCIA");
                }

                if (!silencioso) foreach (var id in impactados) ReavaliarStatusEEnviar(id);
            }
            catch { }
        }

        /// <summary>
        /// The file is already gone, so the ids come from the cache. An id in the ignore list was
        /// deleted by the service itself: its entry is consumed and it is skipped. Every other id
        /// is reevaluated. A file that was never read into the cache triggers nothing.
        /// </summary>
        private void ProcessarDelecaoArquivo(string caminhoArquivo)
        {
            try
            {
                HashSet<string> idsDestaFonte = new HashSet<string>();
                lock (_lockCacheArq)
                {
                    _cacheUltimaModificacao.Remove(caminhoArquivo);
                    if (_idsPorArquivoCache.TryGetValue(caminhoArquivo, out var cacheIds)) idsDestaFonte = new HashSet<string>(cacheIds);
                    _idsPorArquivoCache.Remove(caminhoArquivo);
                }

                foreach (var procId in idsDestaFonte)
                {
                    lock (_lockLista)
                    {
                        if (_idsIgnorarDelecao.ContainsKey(procId)) { _idsIgnorarDelecao.Remove(procId); Logger.Dev($"Comanda {procId}: deleção ignorada (a própria faxina apagou o arquivo)", "ARQUIVO"); continue; }
                    }

                    Logger.Gravar("🗑️ Registro " + procId + " apagado (Arquivo deletado). Reavaliando...", "AVISO");
                    ReavaliarStatusEEnviar(procId);
                }
            }
            catch { }
        }

        /// <summary>
        /// Recomputes one comanda on a pool task after a 200 ms pause. It scans all non-expired
        /// files for rows with the id and collects release and block flags. If the id is on disk
        /// but not registered on any non-blacklisted device and the result is free ("1"), the file
        /// is deleted once it is at least 5 minutes old (created 3 minutes ago: kept; 6 minutes:
        /// deleted). Otherwise the status is queued for each device that has the card and a
        /// different confirmed status.
        /// </summary>
        private void ReavaliarStatusEEnviar(string idComanda)
        {
            if (!_cargaInicialConcluida) return;

            idComanda = idComanda.Trim().TrimStart('0');
            if (string.IsNullOrEmpty(idComanda)) idComanda = "0";

            _ = Task.Run(() =>
            {
                Thread.Sleep(200);
                try
                {
                    var arquivos = Directory.GetFiles(_config.PastaMonitorada, "*.xml")
                                            .Where(f => f.EndsWith(".xml", StringComparison.OrdinalIgnoreCase));
                    bool temL = false;
                    bool temC = false;
                    bool encontradaNoDisco = false;
                    bool falhaLeitura = false;

                    foreach (var arq in arquivos)
                    {
                        if (RegraStatus.Expirado(arq, _config, out var idadeArq))
                        {
                            Logger.Dev($"Comanda {idComanda}: {Path.GetFileName(arq)} ignorado por tolerância (idade {idadeArq.TotalHours:F1}h > limite {_config.ToleranciaXmlHoras}h)", "TOLERANCIA");
                            continue;
                        }
                        var conteudo = LerDadosDoXml(arq);
                        if (conteudo == null) { falhaLeitura = true; continue; }
                        foreach (var reg in conteudo)
                        {
                            if (reg.id == idComanda)
                            {
                                encontradaNoDisco = true;
                                if (RegraStatus.EhLiberacao(reg.evento)) temL = true;
                                if (RegraStatus.EhBloqueio(reg.evento)) temC = true;
                            }
                        }
                    }

                    // If the id was not found and some file failed to read, nothing is decided.
                    // Treating the unreadable file as empty could wrongly turn the card's status
                    // around.
                    if (!encontradaNoDisco && falhaLeitura)
                    {
                        Logger.Dev($"Comanda {idComanda}: abortado, falha de leitura e comanda não encontrada", "DECISAO");
                        return;
                    }

                    string statusFinal = RegraStatus.Calcular(encontradaNoDisco, temL, temC, _config);
                    Logger.Dev($"Comanda {idComanda}: encontrada={encontradaNoDisco} L={temL} C={temC} priorizarL={_config.PriorizarLiberacao} inverter={_config.InverterLogica} => {statusFinal}", "DECISAO");

                    Logger.Gravar("📂 XML Atualizado. " + idComanda + " -> " + (statusFinal == "1" ? "LIVRE" : "BLOQ"), "INFO");

                    bool idPossuiRegistroRealNasCatracas = false;
                    foreach (var ipCatraca in _bancosPorIp.Keys)
                    {
                        if (!_blacklistedIps.ContainsKey(ipCatraca))
                        {
                            var tupla = BuscarNoCacheIsolado(idComanda, ipCatraca);
                            if (tupla.matricula != "0" && !string.IsNullOrEmpty(tupla.matricula))
                            {
                                idPossuiRegistroRealNasCatracas = true;
                                break;
                            }
                        }
                    }

                    if (!idPossuiRegistroRealNasCatracas && encontradaNoDisco && statusFinal == "1")
                    {
                        DateTime? dataCriacaoXml = ObterDataCriacaoXmlDaComanda(idComanda);
                        bool xmlRecente = dataCriacaoXml != null && (DateTime.Now - dataCriacaoXml.Value).TotalMinutes < 5;

                        if (xmlRecente)
                        {
                            Logger.Gravar($"🛡️ Faxina ignorada: XML da comanda {idComanda} é recente ({(DateTime.Now - dataCriacaoXml.Value).TotalSeconds:F0}s). Cliente ainda pode estar no local.", "SISTEMA");
                            return;
                        }
                        Logger.Gravar("🧹 Faxina Ativa: Cliente " + idComanda + " já saiu. Removendo sujeira...", "SISTEMA");
                        // The actual deletion still depends on DeletarXmlAoSair inside
                        // ApagarXmlDaComanda. When that is off, this path only logs.
                        ApagarXmlDaComanda(idComanda, "");
                        return;
                    }

                    foreach (var ipCatraca in _bancosPorIp.Keys)
                    {
                        if (!_blacklistedIps.ContainsKey(ipCatraca))
                        {
                            var (matriculaAlvo, rfidOriginal) = BuscarNoCacheIsolado(idComanda, ipCatraca);

                            if (matriculaAlvo == "0" || string.IsNullOrEmpty(matriculaAlvo))
                            {
                                Logger.Gravar($"[{ipCatraca}] ℹ️ Comanda {idComanda} não está cadastrada na coletora. O status do XML não será enviado.", "INFO");
                                continue;
                            }

                            // An unknown RFID is sent as "0". ProcessarFilaIsolada then drops it
                            // from the packet, because "0" has fewer than six digits.
                            if (string.IsNullOrEmpty(rfidOriginal) || rfidOriginal == "N/D") rfidOriginal = "0";

                            string chaveStatus = ipCatraca + "_" + matriculaAlvo;
                            bool precisaEnviar = true;
                            if (_ultimoStatusConfirmadoIp.TryGetValue(chaveStatus, out string ultimoStsConf) && ultimoStsConf == statusFinal) precisaEnviar = false;

                            if (precisaEnviar)
                            {
                                Logger.Dev($"[{ipCatraca}] Comanda {idComanda} -> matricula {matriculaAlvo} rfid {rfidOriginal} status {statusFinal}: enfileirado", "FILA");
                                _filasPorIp[ipCatraca].Enqueue((matriculaAlvo, rfidOriginal, statusFinal));
                                DispararFilaDeEnvio(ipCatraca);
                            }
                            else
                            {
                                Logger.Dev($"[{ipCatraca}] Comanda {idComanda} -> matricula {matriculaAlvo}: nada a enviar, catraca já está em {statusFinal}", "FILA");
                            }
                        }
                    }
                }
                catch { }
            });
        }

        /// <summary>
        /// Lê um XML de comandas. Retorna o conteúdo somente em leitura bem-sucedida;
        /// nulo em falha de todas as tentativas (permite que o chamador aborte o ciclo
        /// e mantenha o estado anterior, em vez de tratar o erro como arquivo vazio).
        /// </summary>
        private List<(string id, string evento)>? LerDadosDoXml(string caminho)
        {
            // A file that no longer exists yields an empty list rather than null, so it counts as
            // having no rows instead of as a read failure.
            if (!File.Exists(caminho)) return new List<(string, string)>();

            // Up to 8 tries 500 ms apart, about 3.5 s of waiting in all, for files that are empty
            // or do not parse yet. A file still empty after all eight tries returns null without
            // logging the error.
            for (int i = 0; i < 8; i++)
            {
                try
                {
                    FileInfo fi = new FileInfo(caminho);
                    if (fi.Length == 0) { Thread.Sleep(500); continue; }

                    // FileShare.ReadWrite lets the read proceed while another process still has
                    // the file open for writing.
                    using (FileStream fs = File.Open(caminho, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        XDocument xml = XDocument.Load(fs);
                        List<(string id, string evento)> resp = new List<(string id, string evento)>();
                        // Takes ROW elements at any depth. ID_COMANDA has leading zeros removed, a
                        // missing EVENTO counts as "C", and rows whose id is missing or zero are
                        // dropped.
                        foreach (XElement xe in xml.Descendants("ROW"))
                        {
                            string rawId = xe.Attribute("ID_COMANDA")?.Value ?? "";
                            string valId = rawId.Trim().TrimStart('0');
                            if (string.IsNullOrEmpty(valId)) valId = "0";
                            string valEvt = xe.Attribute("EVENTO")?.Value ?? "C";
                            if (valId != "0") resp.Add((valId, valEvt));
                        }
                        return resp;
                    }
                }
                catch
                {
                    if (i == 7)
                    {
                        Logger.Gravar("❌ Erro XML [" + Path.GetFileName(caminho) + "]", "ERRO");
                    }
                    else Thread.Sleep(500);
                }
            }
            return null;
        }

        private void DispararFilaDeEnvio(string ip)
        {
            // TryUpdate succeeds only when the flag is currently false. An IP with no flag entry,
            // meaning one not in the configuration, never starts a worker.
            if (_processandoFilaPorIp.TryUpdate(ip, true, false)) // marca e confere numa só operação: um worker por fila
            {
                _ = Task.Run(() => ProcessarFilaIsolada(ip));
            }
            else
            {
                Logger.Dev($"[{ip}] Disparo ignorado: já existe worker consumindo a fila", "FILA");
            }
        }

        /// <summary>
        /// Drains one device's queue in batches. Each batch takes the whole failure buffer first
        /// and then fills up to 19 items from the queue: with 5 buffered and 30 queued, the first
        /// batch holds 19 and the next 16. A confirmed batch updates the confirmed statuses and the
        /// table. A 180 reply triggers a re-read of the device's table, and the batch is not
        /// retried. No confirmation buffers the batch, marks the device pending, disconnects it and
        /// stops.
        /// </summary>
        private async Task ProcessarFilaIsolada(string ip)
        {
            if (!_filasPorIp.TryGetValue(ip, out var fila)) return;
            if (!_bufferDeFalhaPorIp.TryGetValue(ip, out var bufferFalha)) return;

            var loteAtual = new List<(string matricula, string rfid, string status)>();

            while (!fila.IsEmpty || bufferFalha.Count > 0)
            {
                loteAtual.Clear();

                if (bufferFalha.Count > 0)
                {
                    loteAtual.AddRange(bufferFalha);
                    bufferFalha.Clear();
                }

                while (loteAtual.Count < 19)
                {
                    if (!fila.TryDequeue(out var item)) break;
                    loteAtual.Add(item);
                }

                if (loteAtual.Count == 0) break;

                // While a recovery is pending, the batch goes back into the failure buffer and the
                // worker stops. The watchdog starts a new worker once recovery completes.
                if (_catracasPendentesSync.TryGetValue(ip, out bool suspenso) && suspenso)
                {
                    bufferFalha.AddRange(loteAtual);
                    break;
                }

                int acumuladoAtual = _acumuladoresPorIp.TryGetValue(ip, out int acc) ? acc : 0;
                int acumuladoProjetado = acumuladoAtual + loteAtual.Count;
                var msg = new StringBuilder();
                // Header with the item count. Each item is appended as one fixed-layout record
                // carrying the matrícula, the status and the RFID, ending in ']'.
                msg.Append($"01+ECAR+00+{loteAtual.Count}+");

                foreach (var item in loteAtual)
                {
                    string rawRfid = item.rfid.Trim();
                    string rfidFinal = "";

                    // An RFID is sent only if it has at least 6 digits and nothing else. "12345"
                    // goes out as an empty field and "1234567" goes out as is.
                    if (Regex.IsMatch(rawRfid, @"^\d{6,}$"))
                        rfidFinal = rawRfid;

                    msg.Append($"A[[{item.matricula}[[[{item.status}[4[1[[[[[2[[[[[0[[{rfidFinal}[[[[]");

                    Logger.Gravar($"[{ip}] 📝 ITEM LOTE | Matr: {item.matricula} | RFID: {(string.IsNullOrEmpty(rfidFinal) ? "NENHUM" : rfidFinal)} | Sts: {item.status}", "DEBUG");
                }

                string comando = msg.ToString();
                byte[] pacote = GerarPacoteHex(comando);

                Logger.Gravar($"[{ip}] 📤 STRING DE ENVIO: {comando}", "ENVIO");

                var cliente = _clientesAtivos.FirstOrDefault(cli => cli.Ip == ip);
                if (cliente != null && cliente.IsConectado() && !_blacklistedIps.ContainsKey(ip))
                {
                    bool loteSucessoFinal = false;
                    // The sentinel replaces any "180" left from a previous batch, so only a reply
                    // to this batch can end the wait early.
                    _resultadoEcarPorIp[ip] = "AGUARDANDO";

                    // Two attempts, each polling every 50 ms for up to 3 s, and stopping early on
                    // a confirmation or a 180. A failed socket send waits 200 ms and uses up an
                    // attempt.
                    for (int i = 0; i < 2; i++)
                    {
                        _confirmacoesPorIp[ip] = false;

                        if (loteAtual.Count > 1) Logger.Gravar($"[{ip}] 📦 ENVIANDO LOTE com {loteAtual.Count} reg (Acumulado: {acumuladoProjetado})", "ENVIO");
                        else Logger.Gravar($"[{ip}] 📤 ENVIANDO COMANDO: Mat={loteAtual[0].matricula} Sts={loteAtual[0].status}", "ENVIO");

                        if (!await cliente.EnviarAsync(pacote)) { await Task.Delay(200); continue; }

                        for (int wait = 0; wait < 3000; wait += 50)
                        {
                            if (_confirmacoesPorIp.TryGetValue(ip, out bool ok) && ok) { loteSucessoFinal = true; break; }
                            if (_resultadoEcarPorIp.TryGetValue(ip, out string res) && res == "180") break;
                            await Task.Delay(50);
                        }

                        if (loteSucessoFinal) break;

                        if (_resultadoEcarPorIp.TryGetValue(ip, out string resFinal) && resFinal == "180")
                        {
                            Logger.Gravar($"[{ip}] ⚠️ Lote rejeitado por ausência de cadastro (180). Nenhum cadastro será criado automaticamente.", "AVISO");
                            break;
                        }

                        if (!loteSucessoFinal) Logger.Gravar($"[{ip}] ⚠️ Sem confirmação válida da catraca (Tentativa {i + 1}).", "AVISO");
                    }

                    bool cartoesRejeitados = (!loteSucessoFinal && _resultadoEcarPorIp.TryGetValue(ip, out string resFim) && resFim == "180");

                    if (loteSucessoFinal)
                    {
                        Logger.Gravar($"[{ip}] ✅ Lote confirmado com sucesso pelo equipamento!", "SUCESSO");

                        foreach (var item in loteAtual)
                        {
                            string chaveConc = ip + "_" + item.matricula;
                            _ultimoStatusConfirmadoIp[chaveConc] = item.status;

                            if (_bancosPorIp.TryGetValue(ip, out var banco))
                            {
                                // The table gets the RFID without leading zeros, or "0" for blank
                                // and "N/D", matching the form ProcessarBlocoRegistrosIsolado
                                // stores.
                                string rfidFinalCache = (string.IsNullOrWhiteSpace(item.rfid) || item.rfid == "N/D") ? "0" : item.rfid.Trim().TrimStart('0');
                                if (string.IsNullOrEmpty(rfidFinalCache)) rfidFinalCache = "0";
                                banco[item.matricula] = rfidFinalCache;
                            }
                        }
                        _acumuladoresPorIp[ip] += loteAtual.Count;
                    }
                    else if (cartoesRejeitados)
                    {
                        // 180 = a catraca não reconhece a matrícula/cartão. NÃO cria cadastro automático.
                        Logger.Gravar($"[{ip}] ℹ️ Atualização ignorada: a coletora informou que o cadastro não existe. Sincronizando novamente a memória.", "INFO");
                        // After a 180 the device's table is read again, so later lookups reflect
                        // the cards the device actually holds.
                        bool resyncOk = await SincronizarBaseDeDadosComSocketPrincipal(cliente);
                        if (!resyncOk) Logger.Gravar($"[{ip}] ⚠️ Não foi possível reler a memória após o retorno 180.", "AVISO");
                    }
                    else
                    {
                        Logger.Gravar($"[{ip}] ❌ Falha na confirmação do lote. Acionando Buffer de Retenção Anti-Perda e Suspendendo a Fila.", "ERRO");
                        _catracasPendentesSync[ip] = true;
                        // The pending flag holds every later batch in the buffer until the
                        // watchdog's recovery clears it after reconnection.
                        cliente.Desconectar();
                        bufferFalha.AddRange(loteAtual);
                        break;
                    }
                }
                else if (cliente != null && !_blacklistedIps.ContainsKey(ip) && !_sistemaReiniciando)
                {
                    Logger.Gravar($"[{ip}] ⚠️ Catraca desconectada. {loteAtual.Count} registro(s) retido(s) no Buffer de Retenção até a reconexão.", "AVISO");
                    _catracasPendentesSync[ip] = true;
                    bufferFalha.AddRange(loteAtual);
                    break;
                }

                await Task.Delay(50);
            }

            if (_catracasPendentesSync.TryGetValue(ip, out bool s) && s)
            {
                Logger.Gravar($"[{ip}] ⚠️ Processamento interrompido. Os cartões que falharam foram retidos no buffer. Aguardando Watchdog.", "AVISO");
            }
            else
            {
                if (_acumuladoresPorIp.TryGetValue(ip, out int tt) && tt > 0) Logger.Gravar($"✅ Fila de [{ip}] concluída! Total processado: {tt}", "SUCESSO");
            }

            // The counter and the worker flag are reset only after the loop. Items queued after
            // the last dequeue would otherwise wait for the next trigger, which the following
            // check supplies when no recovery is pending.
            _acumuladoresPorIp[ip] = 0;
            _processandoFilaPorIp[ip] = false;
            if (!s && !fila.IsEmpty) DispararFilaDeEnvio(ip); // enfileirado depois da última volta do laço
        }

        /// <summary>
        /// Frames a command as byte 2, the length low byte, the length high byte, the ASCII
        /// payload, an XOR checksum over the two length bytes and every payload byte, and byte 3.
        /// "AB" gives 02 02 00 41 42 01 03, because 02^00^41^42 = 01. Characters outside ASCII are
        /// encoded as '?'.
        /// </summary>
        private byte[] GerarPacoteHex(string m)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(m);
            var pacote = new List<byte> { 2 };
            int len = bytes.Length;
            pacote.Add((byte)(len % 256));
            pacote.Add((byte)(len / 256));
            pacote.AddRange(bytes);
            byte checksum = 0;
            checksum ^= pacote[1]; checksum ^= pacote[2];
            foreach (byte b in bytes) checksum ^= b;
            pacote.Add(checksum); pacote.Add(3);
            return pacote.ToArray();
        }

        /// <summary>
        /// Purges debounce entries older than 2 minutes and ignore-list entries older than 5
        /// minutes, so neither dictionary grows without limit.
        /// </summary>
        private void ExecutarFaxinaDeMemoria()
        {
            try
            {
                lock (_lockDebounce)
                {
                    var velhos = _debounceEventos.Where(x => (DateTime.Now - x.Value).TotalMinutes > 2).Select(x => x.Key).ToList();
                    foreach (var v in velhos) _debounceEventos.Remove(v);
                }

                lock (_lockLista)
                {
                    var velhos = _idsIgnorarDelecao.Where(x => (DateTime.Now - x.Value).TotalMinutes > 5).Select(x => x.Key).ToList();
                    foreach (var v in velhos) _idsIgnorarDelecao.Remove(v);
                }
            }
            catch { }
        }

        /// <summary>
        /// Varredura periódica (a cada 1s) independente do FileSystemWatcher, para não
        /// depender só dos eventos do watcher.
        /// </summary>
        private async Task MonitorarPastaPorPolling(CancellationToken token)
        {
            // Every second, each XML is passed to AgendarReavaliacao, whose cache discards
            // unchanged files cheaply. Expiry is recomputed on every call, so this poll is what
            // notices a file passing the tolerance limit without being written. It also catches
            // changes the watcher missed or debounced.
            while (!token.IsCancellationRequested)
            {
                await Task.Delay(1000, token);
                try
                {
                    if (_sistemaReiniciando || !_cargaInicialConcluida) continue;
                    if (string.IsNullOrEmpty(_config.PastaMonitorada) || !Directory.Exists(_config.PastaMonitorada)) continue;

                    var arquivos = Directory.GetFiles(_config.PastaMonitorada, "*.xml")
                        .Where(f => f.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)).ToList();
                    if (arquivos.Count > 0) Logger.Dev($"Varredura da pasta: {arquivos.Count} XML(s) na fila de reavaliação", "POLLING");
                    foreach (var arq in arquivos) AgendarReavaliacao(arq);
                }
                catch { }
            }
        }

        /// <summary>
        /// Asks for the current NSR up to 4 times, waiting up to 3 s each time (30 polls of 100
        /// ms). It returns the first number after R] (for example "...R]1542" gives 1542), or -1 if
        /// the client is disconnected, the IP is unknown, or every attempt times out. Other queued
        /// messages are discarded while it waits.
        /// </summary>
        private async Task<int> ObterNsrComSocketPrincipal(ClientTcp cli)
        {
            if (cli == null || !cli.IsConectado()) return -1;
            if (!_filasSyncPorIp.TryGetValue(cli.Ip, out var filaSync)) return -1;
            _rqRecebidoPorIp[cli.Ip] = false;

            int tentativa = 1;

            while (tentativa <= 4)
            {
                while (filaSync.TryDequeue(out _)) { }

                Logger.Gravar($"[{cli.Ip}] 🔍 Solicitando NSR atual da memória (RQ) - Tentativa {tentativa}...", "WATCHDOG");
                await cli.EnviarAsync(GerarPacoteHex("01+RQ+00+R"));

                for (int wait = 0; wait < 30; wait++)
                {
                    if (filaSync.TryDequeue(out string m))
                    {
                        if (m.Contains("+R]") || m.Contains("R]"))
                        {
                            var match = Regex.Match(m, @"R\](\d+)");
                            if (match.Success)
                            {
                                int nsr = int.Parse(match.Groups[1].Value);
                                Logger.Gravar($"[{cli.Ip}] ✅ NSR Atual recebido: {nsr} (na tentativa {tentativa})", "SUCESSO");
                                return nsr;
                            }
                        }
                    }
                    await Task.Delay(100);
                }

                tentativa++;
            }

            return -1;
        }

        /// <summary>
        /// Every 5 s, each client is checked. A connected client with a pending sync and no
        /// recovery running gets a recovery task. A pending client that is offline is logged. A
        /// connected client with nothing pending has its last_online time refreshed.
        /// </summary>
        private async Task MonitorarWatchdog(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(5), token);
                if (_sistemaReiniciando || !_cargaInicialConcluida || _clientesAtivos.Count == 0) continue;

                foreach (var cli in _clientesAtivos.ToList())
                {
                    if (_catracasPendentesSync.TryGetValue(cli.Ip, out bool pendente) && pendente && (!_catracasEmRecovery.TryGetValue(cli.Ip, out bool rec) || !rec))
                    {
                        try
                        {
                            if (cli.IsConectado())
                            {
                                Logger.Gravar($"♻️ Iniciando rotina de inspeção pós-queda ({cli.Ip}).", "WATCHDOG");
                                _catracasEmRecovery[cli.Ip] = true;
                                _ = Task.Run(async () =>
                                {
                                    try
                                    {
                                        Logger.Gravar($"[{cli.Ip}] 🔐 Validando Hardware...", "CONFIG");
                                        await cli.EnviarAsync(GerarPacoteHex("01+RC+00+NR_FAB"));
                                        await Task.Delay(2000);

                                        // A device blacklisted by the fresh NR_FAB reply has its
                                        // pending flag cleared and gets no further recovery.
                                        if (_blacklistedIps.ContainsKey(cli.Ip)) { _catracasPendentesSync[cli.Ip] = false; return; }

                                        bool bancoPossuiCache = _bancosPorIp.TryGetValue(cli.Ip, out var b) && b.Count > 0;

                                        bool baixarBancoCompleto = true;
                                        if (!bancoPossuiCache)
                                        {
                                            Logger.Gravar($"[{cli.Ip}] 📥 Coletando cartões da catraca para o banco local...", "WATCHDOG");
                                            // The full table download happens only when the table
                                            // is empty. If it fails, the pending flag stays set
                                            // and the next tick retries the whole recovery.
                                            baixarBancoCompleto = await SincronizarBaseDeDadosComSocketPrincipal(cli);
                                        }

                                        if (baixarBancoCompleto)
                                        {
                                            // Pending is cleared before the NSR catch-up, so
                                            // batches queued from now on are sent instead of being
                                            // parked.
                                            _catracasPendentesSync[cli.Ip] = false;

                                            int nsrBase = LerNsrGravado(cli.Ip);
                                            int nsrAtual = await ObterNsrComSocketPrincipal(cli);

                                            if (nsrAtual > 0)
                                            {
                                                _ultimoNsrPorIp[cli.Ip] = nsrAtual.ToString();
                                                AtualizarNsrGravado(cli.Ip, nsrAtual);
                                                if (nsrBase > 0)
                                                {
                                                    // Base 100, current 110: request 10 events from 101.
                                                    // Current at or below the base, such as 100: rescan
                                                    // the last 4 from 97.
                                                    if (nsrAtual > nsrBase)
                                                    {
                                                        int nsrInicio = nsrBase + 1;
                                                        int diferenca = nsrAtual - nsrBase;
                                                        Logger.Gravar($"[{cli.Ip}] 📊 NSR Atual: {nsrAtual} | NSR Base: {nsrBase}. Extraindo {diferenca} eventos a partir do {nsrInicio}...", "WATCHDOG");
                                                        await ColetarRegistrosPeriodoQuedaAsync(cli, diferenca, nsrInicio.ToString());
                                                    }
                                                    else
                                                    {
                                                        int nsrInicio = Math.Max(1, nsrAtual - 3);
                                                        int diferenca = nsrAtual - nsrInicio + 1;
                                                        if (diferenca > 0)
                                                        {
                                                            Logger.Gravar($"[{cli.Ip}] 🧹 Varredura de Segurança: Puxando últimos {diferenca} eventos a partir do {nsrInicio}...", "WATCHDOG");
                                                            await ColetarRegistrosPeriodoQuedaAsync(cli, diferenca, nsrInicio.ToString());
                                                        }
                                                    }
                                                }
                                            }
                                            else if (nsrBase > 0)
                                            {
                                                // With no current NSR but a stored base, it requests
                                                // the 30 events ending at the base, from max(1,
                                                // base-29). Base 100 gives 30 events from 71; base
                                                // 10 gives 10 from 1.
                                                int nsrInicio = Math.Max(1, nsrBase - 29);
                                                int diferenca = nsrBase - nsrInicio + 1;
                                                Logger.Gravar($"[{cli.Ip}] 🛡️ MODO FALLBACK: Puxando últimos {diferenca} registros offline cegamente a partir do {nsrInicio}...", "WATCHDOG");
                                                await ColetarRegistrosPeriodoQuedaAsync(cli, diferenca, nsrInicio.ToString());
                                            }

                                            Logger.Gravar($"[{cli.Ip}] 🏁 Inspeção finalizada. Sincronização pronta.", "SUCESSO");

                                            // Starts a worker if the failure buffer or the queue
                                            // holds anything, so updates held during the outage
                                            // are sent.
                                            if ((_bufferDeFalhaPorIp.TryGetValue(cli.Ip, out var buf) && buf.Count > 0) || (_filasPorIp.TryGetValue(cli.Ip, out var fq) && !fq.IsEmpty))
                                            {
                                                Logger.Gravar($"[{cli.Ip}] ♻️ Despejando comandos acumulados do Buffer de Falha...", "SISTEMA");
                                                DispararFilaDeEnvio(cli.Ip);
                                            }
                                        }
                                    }
                                    finally
                                    {
                                        // The finally block clears the recovery flag even when an
                                        // exception occurs, so the next tick can try again.
                                        _catracasEmRecovery[cli.Ip] = false;
                                        _inicioQuedaPorIp.TryRemove(cli.Ip, out _);
                                    }
                                });
                            }
                            else Logger.Gravar($"⚠️ Watchdog: A catraca {cli.Ip} continua offline...", "WATCHDOG");
                        }
                        catch { _catracasEmRecovery[cli.Ip] = false; }
                    }
                    else if (cli.IsConectado()) AtualizarUltimoContatoRede(cli.Ip);
                }
            }
        }

        /// <summary>
        /// Applies only with InverterLogica. The service's own deletions are skipped by
        /// ProcessarDelecaoArquivo, so this is the path that reevaluates and re-sends those
        /// comandas' status. Empty and "0" ids are removed and duplicates are collapsed first.
        /// </summary>
        private void ReavaliarAposExclusaoPropria(IEnumerable<string> ids, string motivo)
        {
            if (!_config.InverterLogica) return;
            var distintos = ids.Where(id => !string.IsNullOrEmpty(id) && id != "0").Distinct().ToList();
            if (distintos.Count == 0) return;
            Logger.Gravar($"🔒 Lógica invertida: {motivo}. Reavaliando {distintos.Count} comanda(s) para bloquear de novo o cartão.", "SISTEMA");
            foreach (var id in distintos) ReavaliarStatusEEnviar(id);
        }

        /// <summary>
        /// Usado pelo .exe para decidir entre rodar como serviço ou como console.
        /// </summary>
        public static bool RodandoComoServico()
        {
            // Any exception from the service check is treated as not running as a service, which
            // selects console mode.
            try { return Microsoft.Extensions.Hosting.WindowsServices.WindowsServiceHelpers.IsWindowsService(); }
            catch { return false; }
        }

        /// <summary>
        /// Agenda o reinício do próprio serviço Windows (stop/start após 4s).
        /// Retorna "console", "agendado" ou "erro:&lt;motivo&gt;".
        /// </summary>
        public string ReiniciarServicoWindows()
        {
            // Returns "console" without action outside service mode. Otherwise it starts a hidden
            // cmd.exe that waits 4 s, then runs net stop and net start for the service. It returns
            // "agendado" as soon as cmd.exe has started, not once the restart has finished; the
            // delay lets this call return and log before the stop begins.
            if (!RodandoComoServico()) return "console";

            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = $"/c timeout /t 4 /nobreak > nul & net stop \"{NOME_SERVICO}\" & net start \"{NOME_SERVICO}\"",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                Process.Start(psi);
                Logger.Gravar($"♻️ Reinicio do servico {NOME_SERVICO} agendado pelo painel (4s).", "SISTEMA");
                return "agendado";
            }
            catch (Exception ex)
            {
                Logger.Gravar("❌ Falha ao agendar reinicio do servico: " + ex.Message, "ERRO");
                return "erro:" + ex.Message;
            }
        }

        // 🐞 Modo DEV: acende o registro detalhado de iterações sem reiniciar o serviço.
        private void AplicarModoDev()
        {
            // Copies the DEV logging switches from the loaded config, so each start or reload
            // returns them to the configured values.
            try
            {
                Logger.ModoDev = _config.ModoDevLog;
                Logger.DevGravarArquivo = _config.ModoDevGravarArquivo;
                if (_config.ModoDevLog) Logger.Gravar("🐞 Modo DEV ATIVO - registrando iterações detalhadas em memória.", "SISTEMA");
            }
            catch { }
        }

        /// <summary>Liga/desliga o modo DEV em tempo real (chamado pelo painel).</summary>
        public void DefinirModoDev(bool ligado, bool gravarArquivo)
        {
            // File writing stays on only while DEV mode is on, and turning DEV mode off clears the
            // in-memory DEV log. The change is not saved to the config, so the next reload
            // restores the configured values.
            Logger.ModoDev = ligado;
            Logger.DevGravarArquivo = ligado && gravarArquivo;
            if (!ligado) Logger.LimparDev();
            Logger.Gravar("🐞 Modo DEV " + (ligado ? "LIGADO" : "DESLIGADO") + " pelo painel.", "SISTEMA");
        }

        public bool ModoDevAtivo => Logger.ModoDev;

        // Lê a pasta monitorada e monta (a custo baixo, via carimbo) o JSON servido pelo painel web.
        // O snapshot só é refeito quando algo mudou (qtd de arquivos, última escrita ou tamanho)
        // ou a cada ~15s por segurança.
        private static string CalcularCarimbo(FileInfo[] arquivos)
        {
            // Stamp of the form "count|newest write ticks|total bytes". Three files totalling 1500
            // bytes give "3|<ticks>|1500". An edit that keeps both size and write time leaves the
            // stamp unchanged until the 15 s refresh.
            long maisRecente = 0, somaTamanhos = 0;
            foreach (var f in arquivos)
            {
                long ticks = f.LastWriteTimeUtc.Ticks;
                if (ticks > maisRecente) maisRecente = ticks;
                somaTamanhos += f.Length;
            }
            return $"{arquivos.Length}|{maisRecente}|{somaTamanhos}";
        }

        /// <summary>
        /// Waits up to 50 ms for the lock and otherwise returns the last JSON, or "{}" if none
        /// exists yet. It reuses the cached JSON for 3 s, and for up to 15 s while the stamp is
        /// unchanged; after that it rebuilds. The ETag revision increases whenever the new JSON
        /// text differs from the previous text, and build errors return the last JSON.
        /// </summary>
        public (string json, string etag) ObterSnapshotJson()
        {
            if (!Monitor.TryEnter(_lockSnapshot, 50))
                return (_snapJson.Length > 0 ? _snapJson : "{}", _snapEtag);
            try
            {
                var agora = DateTime.Now;
                // Cache curto: várias leituras seguidas do painel não voltam ao disco
                if ((agora - _snapQuando).TotalSeconds < 3 && _snapJson.Length > 0)
                    return (_snapJson, _snapEtag);

                string pasta = _config?.PastaMonitorada ?? "";
                bool existe = !string.IsNullOrWhiteSpace(pasta) && Directory.Exists(pasta);

                FileInfo[] arquivos = Array.Empty<FileInfo>();
                if (existe)
                {
                    var di = new DirectoryInfo(pasta);
                    arquivos = di.GetFiles("*.xml", SearchOption.TopDirectoryOnly)
                                 .Where(f => f.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                                 .ToArray();
                }

                string carimbo = CalcularCarimbo(arquivos);
                if (carimbo == _snapStamp && (agora - _snapQuando).TotalSeconds < 15 && _snapJson.Length > 0)
                    return (_snapJson, _snapEtag);

                var snap = ConstruirSnapshot(pasta, existe, arquivos);
                string json = JsonSerializer.Serialize(snap, new JsonSerializerOptions
                {
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                });

                if (json != _snapJson)
                {
                    _snapRevisao++;
                    _snapJson = json;
                    _snapEtag = $"\"p{_snapRevisao}\"";
                }
                _snapStamp = carimbo;
                _snapQuando = agora;
                return (_snapJson, _snapEtag);
            }
            catch (Exception ex)
            {
                Logger.Dev("Falha ao montar snapshot do painel: " + ex.Message, "PAINEL");
                return (_snapJson.Length > 0 ? _snapJson : "{}", _snapEtag);
            }
            finally
            {
                Monitor.Exit(_lockSnapshot);
            }
        }

        /// <summary>
        /// Builds one ComandaVisual per id across all files. An entry starts as expired and is
        /// marked fresh once any non-expired file holds the id. Fresh files set the release and
        /// block flags, while a block in an expired file only sets TemConsumoIgnorado. Status uses
        /// the same RegraStatus.Calcular as the device path, with "found" meaning present in a
        /// fresh file. The totals count expired, free, blocked and disk-only comandas.
        /// </summary>
        private SnapshotPainel ConstruirSnapshot(string pasta, bool existe, FileInfo[] arquivos)
        {
            var snap = new SnapshotPainel
            {
                Pasta = pasta, PastaExiste = existe, TotalArquivos = arquivos.Length,
                ToleranciaXmlHoras = _config?.ToleranciaXmlHoras ?? 0,
                InverterLogica = _config?.InverterLogica ?? false,
                PriorizarLiberacao = _config?.PriorizarLiberacao ?? false,
                ModoDev = Logger.ModoDev, CargaConcluida = _cargaInicialConcluida,
                GeradoEm = DateTime.Now.ToString("o")
            };

            var mapa = new Dictionary<string, ComandaVisual>();
            var idsFrescos = new HashSet<string>();

            foreach (var fi in arquivos)
            {
                bool expirado = RegraStatus.Expirado(fi.FullName, _config);
                // When no reference date can be obtained, the file's last-write time is used
                // instead.
                DateTime dref; try { dref = RegraStatus.DataReferencia(fi.FullName); } catch { dref = fi.LastWriteTime; }
                var regs = LerDadosDoXml(fi.FullName);
                // A file that cannot be read is left out of the snapshot, while TotalArquivos
                // still counts it.
                if (regs == null) continue;

                foreach (var (id, evento) in regs)
                {
                    if (string.IsNullOrEmpty(id) || id == "0") continue;
                    if (!mapa.TryGetValue(id, out var v)) { v = new ComandaVisual { Id = id, Expirado = true }; mapa[id] = v; }
                    if (!v.Arquivos.Contains(fi.Name)) v.Arquivos.Add(fi.Name);
                    // DataRef and Arquivo follow the file with the newest reference date. The "o"
                    // string round-trips through DateTime.Parse for the comparison.
                    if (string.IsNullOrEmpty(v.DataRef) || dref > DateTime.Parse(v.DataRef)) { v.DataRef = dref.ToString("o"); v.Arquivo = fi.Name; }

                    if (expirado)
                    {
                        if (!v.ArquivosIgnorados.Contains(fi.Name)) v.ArquivosIgnorados.Add(fi.Name);
                        if (RegraStatus.EhBloqueio(evento)) v.TemConsumoIgnorado = true;   // consumo antigo, não conta no saldo
                    }
                    else
                    {
                        v.Expirado = false;
                        idsFrescos.Add(id);
                        if (RegraStatus.EhLiberacao(evento)) v.TemL = true;
                        if (RegraStatus.EhBloqueio(evento)) v.TemC = true;
                    }
                }
            }

            // Decisão vigente (a mesma usada para a catraca) e flags calculadas sobre os frescos
            foreach (var v in mapa.Values)
            {
                bool encontrada = idsFrescos.Contains(v.Id);
                v.Status = RegraStatus.Calcular(encontrada, v.TemL, v.TemC, _config);
                v.Conflito = v.TemL && v.TemC;
                if (!string.IsNullOrEmpty(v.DataRef)) { try { v.IdadeMinutos = Math.Round((DateTime.Now - DateTime.Parse(v.DataRef)).TotalMinutes, 1); } catch { v.IdadeMinutos = 0; } }

                // Marca se a comanda está cadastrada em alguma catraca.
                try
                {
                    foreach (var ipCat in _bancosPorIp.Keys)
                    {
                        if (_blacklistedIps.ContainsKey(ipCat)) continue;
                        var r = BuscarNoCacheIsolado(v.Id, ipCat);
                        // The matrícula shown comes from the first non-blacklisted device whose
                        // table resolves the id, either as a matrícula or as an RFID.
                        if (r.matricula != "0" && !string.IsNullOrEmpty(r.matricula)) { v.NaCatraca = true; v.Matricula = r.matricula; break; }
                    }
                }
                catch { }

                if (v.Expirado) snap.Expiradas++;
                if (v.Status == "1") snap.Livres++; else snap.Bloqueadas++;
                if (!v.NaCatraca) snap.SoNoDisco++;
            }

            // Fresh comandas come first, then numeric ids in numeric order, then non-numeric ids
            // by text. So 7, 12 and A1 are listed in that order, whereas plain text order would
            // place 12 before 7.
            snap.Comandas = mapa.Values.OrderBy(c => c.Expirado).ThenBy(c => long.TryParse(c.Id, out var n) ? n : long.MaxValue).ThenBy(c => c.Id).ToList();
            return snap;
        }

        /// <summary>
        /// Stamp used for the last build. ObterSnapshotJson compares a fresh stamp with it to
        /// decide whether a rebuild is needed.
        /// </summary>
        private string _snapStamp = "";
        private string _snapJson = "";
        /// <summary>
        /// ETag returned before the first successful build.
        /// </summary>
        private string _snapEtag = "\"vazio\"";
        private DateTime _snapQuando = DateTime.MinValue;
        /// <summary>
        /// Revision embedded in the ETag as "p" plus the number. It increases only when the JSON
        /// text changes.
        /// </summary>
        private long _snapRevisao;
        /// <summary>
        /// Guards every _snap field. It is taken with TryEnter, so a panel request waits at most 50
        /// ms behind a rebuild.
        /// </summary>
        private readonly object _lockSnapshot = new object();
    }
}
