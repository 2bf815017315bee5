/*
 * Test helpers that run the built program and the simulated turnstile as separate dotnet
 * processes, capture their console output, and poll until an expected text or state appears.
 * Ambiente locates the repository root and the build output that matches the tests' own build
 * configuration. Controlador copies the program's build into a temporary folder, writes a
 * config.json that points at a Catraca's port, starts it and logs into the panel. A Catraca must
 * therefore be created before the Controlador that uses it.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ControladorCatracaEvo.Tests;

public static class Ambiente
{
    public const string SENHA_WEB = "senha-do-painel";
    public const string SENHA_ADMIN = "senha-do-admin";

    // bin/<Configuração>/net10.0 do projeto de testes: a mesma configuração vale para o programa e a catraca simulada
    private static readonly string _configuracaoBuild = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/', '\\')).Parent!.Name;

    /// <summary>
    /// Tries the base directory, then ../ and up to nine levels higher, stopping at the first one
    /// holding src/ControladorCatracaEvo.csproj. First throws if none matches.
    /// </summary>
    public static readonly string Raiz = Enumerable.Range(0, 10)
        .Select(n => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, string.Concat(Enumerable.Repeat("../", n)))))
        .First(d => File.Exists(Path.Combine(d, "src", "ControladorCatracaEvo.csproj")));

    /// <summary>
    /// Example: Saida("src") gives &lt;Raiz&gt;/src/bin/Debug/net10.0 in a Debug build.
    /// </summary>
    public static string Saida(string projeto) => Path.Combine(Raiz, projeto, "bin", _configuracaoBuild, "net10.0");

    /// <summary>
    /// The OS picks a free port, which is released before returning, so another process could take
    /// it before the caller binds.
    /// </summary>
    public static int PortaLivre()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int porta = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return porta;
    }

    /// <summary>
    /// The condition is checked at least once and then every 200 ms. On timeout the exception
    /// carries the last 6000 characters of the context.
    /// </summary>
    public static void Ate(Func<bool> condicao, string oQue, int segundos = 40, Func<string>? contexto = null)
    {
        var relogio = Stopwatch.StartNew();
        while (!condicao())
        {
            if (relogio.Elapsed.TotalSeconds > segundos)
            {
                string c = contexto?.Invoke() ?? "";
                throw new Xunit.Sdk.XunitException($"Tempo esgotado esperando: {oQue}\n{c.Substring(Math.Max(0, c.Length - 6000))}");
            }
            Thread.Sleep(200);
        }
    }
}

/// <summary>Um processo (o programa ou a catraca simulada) com a saída guardada para o teste.</summary>
public sealed class Processo : IDisposable
{
    private readonly Process _processo;
    private readonly StringBuilder _saida = new();

    /// <summary>
    /// Runs "dotnet &lt;dll&gt; &lt;args&gt;" in the given folder. Standard output and standard
    /// error merge into one buffer, and standard input is kept open for Digitar.
    /// </summary>
    public Processo(string pasta, string dll, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = pasta, UseShellExecute = false,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        psi.ArgumentList.Add(dll);
        foreach (var a in args) psi.ArgumentList.Add(a);
        _processo = new Process { StartInfo = psi };
        _processo.OutputDataReceived += Guardar;
        _processo.ErrorDataReceived += Guardar;
        _processo.Start();
        _processo.BeginOutputReadLine();
        _processo.BeginErrorReadLine();
    }

    private void Guardar(object s, DataReceivedEventArgs e)
    {
        // The lock is needed because output events arrive on thread-pool threads.
        if (e.Data != null) lock (_saida) _saida.AppendLine(e.Data);
    }

    public string Texto { get { lock (_saida) return _saida.ToString(); } }

    /// <summary>
    /// Counts over all output so far, so Esperar's vezes includes matches that were already there
    /// before the wait.
    /// </summary>
    public int Contar(string trecho) => Regex.Matches(Texto, Regex.Escape(trecho)).Count;

    public void Digitar(string linha) => _processo.StandardInput.WriteLine(linha);

    public void Esperar(string trecho, int vezes = 1, int segundos = 40) =>
        Ambiente.Ate(() => Contar(trecho) >= vezes, $"'{trecho}' ({vezes}x)", segundos, () => Texto);

    public void Dispose()
    {
        // Kills the whole process tree; failures, such as a process that has already exited, are
        // ignored.
        try { _processo.Kill(true); _processo.WaitForExit(5000); } catch { }
    }
}

/// <summary>A catraca simulada de stubs/ numa porta livre.</summary>
public sealed class Catraca : IDisposable
{
    public readonly int Porta = Ambiente.PortaLivre();
    public readonly Processo Processo;

    public Catraca(params string[] cartoes)
    {
        // The port comes first, followed by card arguments in "matricula:rfid" form.
        Processo = new Processo(Ambiente.Raiz, Path.Combine(Ambiente.Saida("stubs/CatracaSimulada"), "CatracaSimulada.dll"), cartoes.Prepend(Porta.ToString()).ToArray());
        Processo.Esperar("Catraca simulada em");
    }

    public void Digitar(string linha) => Processo.Digitar(linha);

    /// <summary>Espera o status do cartão, como a própria catraca o lista pelo comando 'cartoes'.</summary>
    public void EsperarStatus(string matricula, string status) => Ambiente.Ate(() =>
    {
        Digitar("cartoes");
        Thread.Sleep(300);
        var lidos = Regex.Matches(Processo.Texto, $@"matricula={matricula} rfid=\S* status=(\d)");
        // Each poll lists the cards again and uses only the last match for this card, so older
        // listings in the output cannot satisfy it.
        return lidos.Count > 0 && lidos[^1].Groups[1].Value == status;
    }, $"cartão {matricula} com status {status}", 40, () => Processo.Texto);

    public void Dispose() => Processo.Dispose();
}

/// <summary>O programa como o README o sobe: a saída do build numa pasta própria, com o seu config.json.</summary>
public sealed class Controlador : IDisposable
{
    public readonly string Pasta = Directory.CreateTempSubdirectory("controlador").FullName;
    public readonly string PastaXml;
    public readonly int PortaWeb = Ambiente.PortaLivre();
    public readonly HttpClient Http;
    public Processo Processo { get; private set; }

    public Controlador(Catraca? catraca, Action<JsonObject>? ajustar = null)
    {
        string origem = Ambiente.Saida("src");
        // Skips config.json and last_ files, so nothing carries over from a run made in the build
        // folder.
        foreach (var arq in Directory.GetFiles(origem).Where(a => Path.GetFileName(a) != "config.json" && !Path.GetFileName(a).StartsWith("last_")))
            File.Copy(arq, Path.Combine(Pasta, Path.GetFileName(arq)));
        Directory.CreateDirectory(Path.Combine(Pasta, "wwwroot"));
        foreach (var arq in Directory.GetFiles(Path.Combine(origem, "wwwroot")))
            File.Copy(arq, Path.Combine(Pasta, "wwwroot", Path.GetFileName(arq)));

        PastaXml = Path.Combine(Pasta, "xml");
        var cfg = new JsonObject
        {
            ["PortaWeb"] = PortaWeb, ["NomeAcesso"] = "localhost", ["UsuarioWeb"] = "operador",
            ["SenhaWeb"] = Ambiente.SENHA_WEB, ["SenhaMenu"] = Ambiente.SENHA_ADMIN, ["PastaMonitorada"] = PastaXml,
            ["Catracas"] = catraca == null ? new JsonArray() : new JsonArray(new JsonObject { ["Ip"] = "127.0.0.1", ["Porta"] = catraca.Porta }),
            ["PriorizarLiberacao"] = true, ["DeletarXmlAoSair"] = true
        };
        ajustar?.Invoke(cfg);
        File.WriteAllText(ArquivoConfig, cfg.ToJsonString());
        // Redirects are not followed, so tests see redirect responses as they are. The handler's
        // default cookie handling keeps the login session for later requests.
        Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri($"http://127.0.0.1:{PortaWeb}") };
        Iniciar();
        // a configuração, a limpeza e os logs pedem o login do painel
        Http.PostAsJsonAsync("/api/login", new { usuario = "operador", senha = Ambiente.SENHA_WEB }).Result.EnsureSuccessStatusCode();
    }

    public string ArquivoConfig => Path.Combine(Pasta, "config.json");

    public void Iniciar()
    {
        // Can be called again after Parar to restart the program with the same folder and config.
        Processo = new Processo(Pasta, Path.Combine(Pasta, "ControladorCatracaEvo.dll"));
        Processo.Esperar("Sistema Inicializado e Pronto");
    }

    public void Parar() => Processo.Dispose();

    /// <summary>Grava um XML de comanda; cada linha é "ID:EVENTO".</summary>
    public string Xml(string nome, params string[] linhas)
    {
        string caminho = Path.Combine(PastaXml, nome);
        // Example: "12:L" becomes <ROW ID_COMANDA="12" EVENTO="L"/>. A line without ':' throws.
        var rows = linhas.Select(l => l.Split(':')).Select(p => $"<ROW ID_COMANDA=\"{p[0]}\" EVENTO=\"{p[1]}\"/>");
        File.WriteAllText(caminho, $"<?xml version=\"1.0\"?><DATAPACKET><ROWDATA>{string.Concat(rows)}</ROWDATA></DATAPACKET>");
        return caminho;
    }

    public JsonObject Comanda(string id)
    {
        JsonObject? achada = null;
        Ambiente.Ate(() =>
        {
            // Polls the panel's /api/comandas for up to 20 seconds until the id shows up.
            var snap = JsonNode.Parse(Http.GetStringAsync("/api/comandas").Result)!;
            achada = snap["comandas"]!.AsArray().Select(c => c!.AsObject()).FirstOrDefault(c => (string?)c["id"] == id);
            return achada != null;
        }, $"comanda {id} no painel", 20, () => Processo.Texto);
        return achada!;
    }

    public void Dispose()
    {
        Processo.Dispose();
        Http.Dispose();
        try { Directory.Delete(Pasta, true); } catch { }
    }
}
