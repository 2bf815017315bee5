#pragma warning disable SYSLIB1045

using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text.Json;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using ControladorCatracaEvo;


public class ReinicioRequest
{
    public string Modo { get; set; }   // "motor" = religa a escuta | "servico" = reinicia o serviço inteiro
    public string Senha { get; set; }  // só é exigida no modo "servico"
}

// Modo DEV: mostra cada XML recebido e como foi pro banco.
public class DevRequest
{
    public bool Ligado { get; set; }
    public bool GravarArquivo { get; set; }
    public string Senha { get; set; }
}

public class LoginRequest
{
    public string Usuario { get; set; }
    public string Senha { get; set; }
    public string User { get; set; }
    public string Pass { get; set; }
    public string Password { get; set; }
}

public class Program
{
    static void Main(string[] args)
    {
        // Services start with a working directory other than the executable's folder, so relative
        // paths used later would resolve elsewhere without this.
        System.IO.Directory.SetCurrentDirectory(AppContext.BaseDirectory);

        var config = Configuracao.Carregar();
        // Zero or a negative PortaWeb falls back to port 9001.
        int portaPainel = config.PortaWeb > 0 ? config.PortaWeb : 9001;

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory
        });

        // Abre o painel em 0.0.0.0 — escutando em "localhost" o servidor fica preso à loopback e outra máquina da rede não conecta (erro 10061)
        builder.WebHost.UseUrls($"http://0.0.0.0:{portaPainel}");

        builder.Services.AddWindowsService(options =>
        {
            options.ServiceName = ControladorCatracaEvo.Worker.NOME_SERVICO;
        });

        builder.Services.AddSingleton<ControladorCatracaEvo.Worker>();
        // The worker is registered as a singleton and the hosted service resolves that same
        // instance, so endpoints that inject Worker act on the running one.
        // AddHostedService<Worker> on its own would build a second, separate instance.
        builder.Services.AddHostedService(provider => provider.GetRequiredService<ControladorCatracaEvo.Worker>());

        var app = builder.Build();

        // 🔒 BARREIRA DE SEGURANÇA (Proteção do Menu Admin)
        app.Use(async (context, next) =>
        {
            // Lower-casing makes the check catch any casing of the file name. A null path becomes
            // empty and passes through.
            string path = context.Request.Path.Value?.ToLower() ?? "";

            // This middleware must stay before UseStaticFiles, which would otherwise serve the
            // file and end the pipeline before this check runs.
            if (path.TrimStart('/').StartsWith("config.html"))
            {
                // Se não tiver o crachá (cookie) de um login válido, manda voltar pro início!
                if (!SessaoValida(context))
                {
                    context.Response.Redirect("/");
                    return;
                }
            }

            await next();
        });

        app.UseDefaultFiles();
        app.UseStaticFiles();

        // ==========================================
        // 1. ROTAS DE CONFIGURAÇÃO (GET e POST)
        // ==========================================
        app.MapGet("/api/config", (HttpContext context) =>
        {
            if (!SessaoValida(context)) return Results.Unauthorized();
            var (cfg, versao) = Configuracao.CarregarComVersao();
            // a versão vai no cabeçalho — sem mudar a forma da resposta,
            // pra não quebrar quem já consome só as chaves diretas.
            context.Response.Headers["X-Config-Versao"] = versao;
            context.Response.Headers.CacheControl = "no-store";
            return Results.Json(cfg);
        });

        // Limpeza manual de todos os XMLs da pasta, na hora (sem esperar o limite de idade do backup automático).
        app.MapPost("/api/limpar-xml", (ControladorCatracaEvo.Worker worker, HttpContext context) =>
        {
            if (!SessaoValida(context)) return Results.Unauthorized();
            ControladorCatracaEvo.Logger.Gravar($"👤 Limpeza manual de todos os XMLs solicitada por {DescreverOrigem(context)}.", "AUDITORIA");
            worker.LimparTodosXmlsDaPasta();
            return Results.Ok(new { ok = true, mensagem = "Limpeza executada com sucesso." });
        });

        app.MapPost("/api/config", async (ConfigData novaConfig, HttpContext context) => 
        {
            if (!SessaoValida(context)) return Results.Unauthorized();
            // 🔒 Checa a versão: se outra pessoa da equipe alterou a configuração depois que esta
            // tela foi aberta, a gravação é recusada (HTTP 409) em vez de sobrescrever silenciosamente.
            string versaoEsperada = context.Request.Headers["X-Config-Versao"].ToString();
            // A request without the header skips the version check and always saves.
            if (versaoEsperada.Length > 0 && versaoEsperada != Configuracao.VersaoAtual())
            {
                Logger.Gravar($"⛔ Gravação recusada: a tela de configuração (origem: {DescreverOrigem(context)}) estava desatualizada (houve outra alteração depois que ela abriu).", "AUDITORIA");
                return Results.Conflict(new { mensagem = "A configuração foi alterada depois que esta tela abriu." });
            }

            Configuracao.Salvar(novaConfig, $"painel web ({DescreverOrigem(context)})");
            // The version is read after saving so the client can send it with its next save.
            var novaVersao = Configuracao.VersaoAtual();

            var worker = app.Services.GetService<ControladorCatracaEvo.Worker>();
            if (worker != null)
            {
                await worker.RecarregarConfigAsync();
            }

            return Results.Ok(new { versao = novaVersao });
        });

        app.MapPost("/api/login", ([Microsoft.AspNetCore.Mvc.FromBody] LoginRequest login, HttpContext context) =>
        {
            var config = Configuracao.Carregar();

            // When the configured user or password is blank, built-in defaults apply.
            string userConfig = string.IsNullOrWhiteSpace(config.UsuarioWeb) ? "evoAcesso" : config.UsuarioWeb;
            string passConfig = string.IsNullOrWhiteSpace(config.SenhaWeb) ? "<SENHA_PADRAO>" : config.SenhaWeb;

            // Several field names are accepted. Usuario takes precedence over User, and Senha over
            // Pass over Password. Missing fields become empty strings.
            string loginReceived = login.Usuario ?? login.User ?? "";
            string passReceived = login.Senha ?? login.Pass ?? login.Password ?? "";

            // The user name is compared trimmed and case-insensitively. The password is compared
            // trimmed but case-sensitively.
            bool userOk = loginReceived.Trim().Equals(userConfig.Trim(), StringComparison.OrdinalIgnoreCase);
            bool passOk = passReceived.Trim() == passConfig.Trim();

            if (userOk && passOk)
            {
                // 🍪 Cria o crachá de login de 8 horas: um token aleatório desta sessão
                string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
                var validade = DateTimeOffset.Now.AddHours(8);
                // Sessions exist only in this process's memory, so a restart drops every login.
                // SessaoValida rejects a token once this time has passed.
                _sessoes[token] = validade;
                context.Response.Cookies.Append("session_auth", token, new CookieOptions
                {
                    HttpOnly = false,
                    Expires = validade,
                    SameSite = SameSiteMode.Lax
                });
                Logger.Gravar($"👤 Login no painel: usuário '{loginReceived.Trim()}' (origem: {DescreverOrigem(context)}).", "AUDITORIA");
                return Results.Ok(new { success = true });
            }

            Logger.Gravar($"👤 Login recusado: usuário '{loginReceived.Trim()}' (origem: {DescreverOrigem(context)}).", "AUDITORIA");
            return Results.Unauthorized();
        });

        // ==========================================
        // 2. ROTAS DE LOGS (Tela Branca + Log Vivo)
        // ==========================================
        app.MapGet("/api/logs", (HttpContext context) =>
        {
            if (!SessaoValida(context)) return Results.Unauthorized();
            try
            {
                string dir = @"C:\SistemaRestaurante\Logs";
                // There is one file per calendar day, named by the local date.
                string file = Path.Combine(dir, $"Log_{DateTime.Now:yyyy-MM-dd}.txt");

                if (!Directory.Exists(dir)) return Results.Text($"Pasta não encontrada: {dir}");
                if (!File.Exists(file)) return Results.Text($"Aguardando logs do dia {DateTime.Now:dd/MM}...");

                // ReadWrite sharing lets the logger keep writing to the file while it is read
                // here.
                using (var fs = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    long size = fs.Length;
                    long maxBytes = 50 * 1024; 

                    // Only the last 51200 bytes are returned. The cut can land mid-line or inside
                    // a multi-byte character, so the first line may be partial.
                    if (size > maxBytes) fs.Seek(-maxBytes, SeekOrigin.End);
                    else fs.Seek(0, SeekOrigin.Begin);

                    using (var sr = new StreamReader(fs))
                    {
                        string text = sr.ReadToEnd();
                        return Results.Text(text); 
                    }
                }
            }
            catch (Exception ex)
            {
                return Results.Text($"Erro ao ler logs: {ex.Message}");
            }
        });

        // ==========================================
        // 3. ROTAS DE COMANDAS E STREAM
        // ==========================================
        app.MapGet("/api/comandas", (ControladorCatracaEvo.Worker worker, HttpContext context) =>
        {
            var (jsonStr, etag) = worker.ObterSnapshotJson();

            var ifNoneMatch = context.Request.Headers.IfNoneMatch.ToString();
            // Only an exact string match with the current ETag returns 304, with no body.
            if (!string.IsNullOrEmpty(ifNoneMatch) && ifNoneMatch == etag)
            {
                return Results.StatusCode(304); 
            }

            context.Response.Headers.ETag = etag;
            context.Response.Headers.CacheControl = "no-cache";
            return Results.Content(jsonStr, "application/json");
        });

        // ==========================================
        // LOG TEMPO REAL: envia só o que foi gravado depois do ponteiro
        // ==========================================
        app.MapGet("/api/logs/stream", (HttpContext context) =>
        {
            if (!SessaoValida(context)) return Results.Unauthorized();
            // A missing or invalid "desde" leaves 0, which reads from the start.
            long.TryParse(context.Request.Query["desde"], out long desde);
            string arquivo = context.Request.Query["arquivo"].ToString();

            var trecho = ControladorCatracaEvo.Logger.LerIncremental(desde, arquivo);
            return Results.Json(trecho);
        });

        // ==========================================
        // MODO DEV: XML como veio + resultado da gravação
        // ==========================================
        app.MapGet("/api/dev/logs", (HttpContext context) =>
        {
            if (!SessaoValida(context)) return Results.Unauthorized();
            // A missing or invalid "desde" leaves 0.
            long.TryParse(context.Request.Query["desde"], out long desde); // último ID recebido
            var entradas = ControladorCatracaEvo.Logger.LerDev(desde, out long ultimoId);
            return Results.Json(new
            {
                ligado = ControladorCatracaEvo.Logger.ModoDev,
                ultimoId,
                total = ControladorCatracaEvo.Logger.TotalDev(),
                entradas
            });
        });

        app.MapPost("/api/dev/modo", ([Microsoft.AspNetCore.Mvc.FromBody] DevRequest req, ControladorCatracaEvo.Worker worker, HttpContext context) =>
        {
            var config = ControladorCatracaEvo.Configuracao.Carregar();
            // Ligar exige a mesma senha de ADMIN do Reiniciar Serviço. Desligar não precisa de senha.
            string senhaAdmin = string.IsNullOrWhiteSpace(config.SenhaMenu) ? "<SENHA_PADRAO>" : config.SenhaMenu;
            // Only turning the mode on checks the admin password. Turning it off always succeeds.
            if (req.Ligado && (req.Senha ?? "").Trim() != senhaAdmin.Trim())
            {
                Logger.Gravar($"👤 Senha incorreta ao ligar o Modo DEV (origem: {DescreverOrigem(context)}).", "AUDITORIA");
                return Results.Unauthorized();
            }

            worker.DefinirModoDev(req.Ligado, req.GravarArquivo);
            config.ModoDevLog = req.Ligado;
            // The file option is stored only while the mode is on.
            config.ModoDevGravarArquivo = req.Ligado && req.GravarArquivo; // desligando, volta ao padrão ao religar
            ControladorCatracaEvo.Configuracao.Salvar(config, $"monitor, Modo DEV ({DescreverOrigem(context)})");

            return Results.Ok(new { ligado = req.Ligado, gravarArquivo = config.ModoDevGravarArquivo });
        });

        app.MapPost("/api/dev/limpar", (HttpContext context) => {
            Logger.Gravar($"👤 Buffer do Modo DEV limpo por {DescreverOrigem(context)}.", "AUDITORIA");
            ControladorCatracaEvo.Logger.LimparDev();
            return Results.Ok(new { ok = true });
        });

        // ==========================================
        // 4. ROTAS DE CONTROLE (Reiniciar e Status)
        // ==========================================

        // Ação Reiniciar Smart:
        // - "motor"   → re-lê a configuração e religa a escuta (uso rotineiro do operador)
        // - "servico" → pede reinício do serviço do Windows (uso de admin)
        app.MapPost("/api/servico/reiniciar", async ([Microsoft.AspNetCore.Mvc.FromBody] ReinicioRequest req, ControladorCatracaEvo.Worker worker, HttpContext context) =>
        {
            // "motor" is checked before any password, so it needs none. Any other value, including
            // null, takes the service-restart path below.
            if (req.Modo == "motor")
            {
                Logger.Gravar($"👤 Reinício do motor solicitado por {DescreverOrigem(context)}.", "AUDITORIA");
                // The reload is fire-and-forget, so the response returns at once and errors from
                // the reload never reach this request.
                _ = Task.Run(async () => { await worker.RecarregarConfigAsync(); });
                return Results.Ok(new { metodo = "motor", mensagem = "Motor reiniciando..." });
            }

            // A trava da senha admin entra SÓ no reinício do serviço do Windows (mais invasivo).
            var config = ControladorCatracaEvo.Configuracao.Carregar();
            string senhaAdmin = string.IsNullOrWhiteSpace(config.SenhaMenu) ? "<SENHA_PADRAO>" : config.SenhaMenu;
            // The comparison is trimmed on both sides, and a missing password counts as empty.
            if ((req.Senha ?? "").Trim() != senhaAdmin.Trim())
            {
                Logger.Gravar($"👤 Senha incorreta ao reiniciar o serviço (origem: {DescreverOrigem(context)}).", "AUDITORIA");
                return Results.Unauthorized();
            }

            Logger.Gravar($"👤 Reinício do serviço do Windows solicitado por {DescreverOrigem(context)}.", "AUDITORIA");
            string resultado = worker.ReiniciarServicoWindows();
            // ReiniciarServicoWindows reports back as a string. "console" means there is no
            // Windows service, an "erro:" prefix carries a message, and anything else means
            // success.
            if (resultado == "console")
            {
                // Não está rodando como Serviço Windows: reinicia o motor interno
                _ = Task.Run(async () => { await worker.RecarregarConfigAsync(); });
                return Results.Ok(new { metodo = "motor", mensagem = "Sem servico instalado: motor reiniciado." });
            }
            else if (resultado.StartsWith("erro:"))
            {
                // Substring(5) drops the five-character "erro:" prefix.
                return Results.Json(new { metodo = "erro", mensagem = resultado.Substring(5) }, statusCode: 500);
            }
            else
            {
                return Results.Ok(new { metodo = "servico", mensagem = "Servico reiniciando em 4 segundos..." });
            }
        });

        app.MapGet("/api/versao", () =>
        {
            return Results.Json(new { versao = ControladorCatracaEvo.VersaoApp.Completa, numero = ControladorCatracaEvo.VersaoApp.Numero });
        });

        // Só aparece se estiver rodando como usuário ou modo console (não oculto)
        Console.ForegroundColor = ConsoleColor.Green;
        Console.WriteLine("\n🚀 Controlador Catraca XML  v" + ControladorCatracaEvo.VersaoApp.Completa);
        // This uses the configuration loaded at startup, not any later change.
        Console.WriteLine($"   Painel Web iniciado! Acesse: " + ControladorCatracaEvo.Configuracao.EnderecoPainel(config) + "\n");
        Console.ResetColor();
        app.Run();
    }

    // Sessões abertas pelo login: token do cookie session_auth -> validade
    private static readonly ConcurrentDictionary<string, DateTimeOffset> _sessoes = new();

    /// <summary>
    /// A session requires the cookie, a token issued by this process, and an expiry still in the
    /// future.
    /// </summary>
    private static bool SessaoValida(HttpContext context) =>
        context.Request.Cookies.TryGetValue("session_auth", out var token) && _sessoes.TryGetValue(token, out var validade) && validade > DateTimeOffset.Now;

    // Quem mexeu (IP da máquina de origem) — só pra ficar registrado no log compartilhado, assim
    // dá pra seguir a trilha se alguém da equipe alterar algo na configuração ou nos horários.
    private static string DescreverOrigem(HttpContext context)
    {
        var ip = context.Connection.RemoteIpAddress;
        if (ip == null) return "origem desconhecida";
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        // Esta própria máquina usando o painel: é bom mostrar que foi aqui mesmo, em vez de só 127.0.0.1
        return IPAddress.IsLoopback(ip) ? "esta máquina" : ip.ToString();
    }
}
