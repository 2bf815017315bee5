/*
 * Exercises the web panel of a single controller that runs without a turnstile and is shared
 * through a class fixture. That controller has a one-hour XML tolerance. Every test here sees the
 * same config file, log and watched folder, so a test that adds files or changes modes puts them
 * back at its end. Requests through _prog.Http reach admin routes directly, while the login test
 * builds its own client so it starts with no cookie.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace ControladorCatracaEvo.Tests;

public sealed class PainelSemCatraca : IDisposable
{
    public readonly Controlador Programa = new(null, c => c["ToleranciaXmlHoras"] = 1);
    public void Dispose() => Programa.Dispose();
}

public class PainelTests : IClassFixture<PainelSemCatraca>
{
    private readonly Controlador _prog;
    public PainelTests(PainelSemCatraca fixture) => _prog = fixture.Programa;

    private static async Task<JsonNode> Json(HttpResponseMessage r) => JsonNode.Parse(await r.Content.ReadAsStringAsync())!;

    [Fact]
    public async Task Monitor_login_e_menu_admin_protegido_pelo_cookie()
    {
        // Redirects are switched off so the 302 and its Location header can be checked. The
        // handler's cookie container keeps the session cookie across requests.
        var cookies = new HttpClientHandler { AllowAutoRedirect = false };
        using var http = new HttpClient(cookies) { BaseAddress = _prog.Http.BaseAddress };
        Assert.Contains("/api/comandas", await http.GetStringAsync("/"));

        var semCookie = await http.GetAsync("/config.html");
        Assert.Equal(HttpStatusCode.Redirect, semCookie.StatusCode);
        Assert.Equal("/", semCookie.Headers.Location!.OriginalString);

        // um crachá escrito à mão não é login: nem o menu (também com barras a mais) nem a configuração, a limpeza e os logs
        cookies.CookieContainer.Add(http.BaseAddress!, new Cookie("session_auth", "true"));
        Assert.Equal(HttpStatusCode.Redirect, (await http.GetAsync("/config.html")).StatusCode);
        // Interpolating the BaseAddress and then "/config.html" yields a doubled slash, and that
        // variant must redirect too.
        Assert.Equal(HttpStatusCode.Redirect, (await http.GetAsync(new Uri($"{http.BaseAddress}/config.html"))).StatusCode);
        foreach (var rota in new[] { "/api/config", "/api/logs", "/api/logs/stream", "/api/dev/logs" })
            Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync(rota)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.PostAsJsonAsync("/api/config", new { pastaMonitorada = "/" })).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.PostAsync("/api/limpar-xml", null)).StatusCode);

        var errado = await http.PostAsJsonAsync("/api/login", new { usuario = "operador", senha = "errada" });
        Assert.Equal(HttpStatusCode.Unauthorized, errado.StatusCode);
        // A correct password sets the real session cookie, and after that the menu page loads. The
        // page text names the X-Config-Versao header it uses for saving.
        var certo = await http.PostAsJsonAsync("/api/login", new { usuario = "operador", senha = Ambiente.SENHA_WEB });
        Assert.Equal(HttpStatusCode.OK, certo.StatusCode);

        var menu = await http.GetAsync("/config.html");
        Assert.Equal(HttpStatusCode.OK, menu.StatusCode);
        Assert.Contains("X-Config-Versao", await menu.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Gravar_com_versao_desatualizada_recebe_409_e_nao_altera_o_arquivo()
    {
        var aberto = await _prog.Http.GetAsync("/api/config");
        // The version header from a read must be sent back when saving. A successful save returns
        // a new version in the body.
        string versao = aberto.Headers.GetValues("X-Config-Versao").Single();
        var cfg = (await Json(aberto)).AsObject();
        cfg["horarioLimpezaXml"] = "23:59";

        var salvar = new HttpRequestMessage(HttpMethod.Post, "/api/config") { Content = JsonContent.Create(cfg) };
        salvar.Headers.Add("X-Config-Versao", versao);
        var ok = await _prog.Http.SendAsync(salvar);
        Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
        string nova = (string)(await Json(ok))["versao"]!;
        Assert.NotEqual(versao, nova);

        string antes = File.ReadAllText(_prog.ArquivoConfig);
        cfg["horarioLimpezaXml"] = "22:00";
        var velha = new HttpRequestMessage(HttpMethod.Post, "/api/config") { Content = JsonContent.Create(cfg) };
        // Posting with the old version is rejected with 409 and leaves the file unchanged. The
        // next read then reports the newer version and the 23:59 value.
        velha.Headers.Add("X-Config-Versao", versao);
        Assert.Equal(HttpStatusCode.Conflict, (await _prog.Http.SendAsync(velha)).StatusCode);
        Assert.Equal(antes, File.ReadAllText(_prog.ArquivoConfig));

        var atual = await _prog.Http.GetAsync("/api/config");
        Assert.Equal(nova, atual.Headers.GetValues("X-Config-Versao").Single());
        Assert.Equal("23:59", (string)(await Json(atual))["horarioLimpezaXml"]!);

        // uma recarga que falha (pasta inválida) não trava as seguintes
        int recargas = _prog.Processo.Contar("Serviço Reiniciado e Regras Aplicadas");
        var quebrada = (await Json(atual)).AsObject();
        string pastaBoa = (string)quebrada["pastaMonitorada"]!;
        // A folder path under the config file cannot exist, so the reload fails with 500.
        quebrada["pastaMonitorada"] = Path.Combine(_prog.ArquivoConfig, "xml");
        Assert.Equal(HttpStatusCode.InternalServerError, (await _prog.Http.PostAsJsonAsync("/api/config", quebrada)).StatusCode);
        quebrada["pastaMonitorada"] = pastaBoa;
        Assert.Equal(HttpStatusCode.OK, (await _prog.Http.PostAsJsonAsync("/api/config", quebrada)).StatusCode);
        // After the failed reload, the good save must still reload, raising the count of reload
        // messages by one.
        _prog.Processo.Esperar("Serviço Reiniciado e Regras Aplicadas", recargas + 1, 5);
    }

    [Fact]
    public async Task Log_vivo_entrega_so_o_que_foi_gravado_depois()
    {
        // desde=0 with an empty file name reads the current log from its start. The returned
        // posicao and arquivo are passed back to get only later text.
        var inicio = await _prog.Http.GetFromJsonAsync<JsonObject>("/api/logs/stream?desde=0&arquivo=");
        Assert.Contains("=== CONTROLADOR CATRACA XML", (string)inicio!["texto"]!);

        await _prog.Http.PostAsync("/api/dev/limpar", null);
        // The banner from the start of the log must be absent, which shows the read resumed at the
        // saved position.
        var depois = await _prog.Http.GetFromJsonAsync<JsonObject>($"/api/logs/stream?desde={inicio["posicao"]}&arquivo={inicio["arquivo"]}");
        Assert.Contains("Buffer do Modo DEV limpo por esta máquina", (string)depois!["texto"]!);
        Assert.DoesNotContain("=== CONTROLADOR CATRACA XML", (string)depois["texto"]!);
        Assert.Contains("Buffer do Modo DEV limpo por esta máquina", await _prog.Http.GetStringAsync("/api/logs"));
    }

    [Fact]
    public async Task Modo_dev_exige_a_senha_de_admin_e_entrega_so_as_entradas_novas()
    {
        _prog.Xml("dev.xml", "301:L"); // a varredura da pasta gera entradas DEV a cada segundo
        var errado = await _prog.Http.PostAsJsonAsync("/api/dev/modo", new { ligado = true, senha = "errada" });
        Assert.Equal(HttpStatusCode.Unauthorized, errado.StatusCode);
        var certo = await _prog.Http.PostAsJsonAsync("/api/dev/modo", new { ligado = true, senha = Ambiente.SENHA_ADMIN });
        Assert.Equal(HttpStatusCode.OK, certo.StatusCode);

        // Ler returns the DEV entries with an id above desde, along with ultimoId, the highest id
        // so far.
        JsonNode Ler(long desde) => JsonNode.Parse(_prog.Http.GetStringAsync($"/api/dev/logs?desde={desde}").Result)!;
        Ambiente.Ate(() => Ler(0)["entradas"]!.AsArray().Count > 0, "entradas DEV");
        // Every entry returned after ultimo must have a larger id.
        long ultimo = (long)Ler(0)["ultimoId"]!;
        Ambiente.Ate(() => Ler(ultimo)["entradas"]!.AsArray().Count > 0, "entradas DEV novas");
        Assert.All(Ler(ultimo)["entradas"]!.AsArray(), e => Assert.True((long)e!["id"]! > ultimo));

        long antesDeLimpar = (long)Ler(0)["ultimoId"]!;
        // Clearing the buffer does not restart the ids, so all entries left afterwards are newer
        // than the last id before the clear.
        await _prog.Http.PostAsync("/api/dev/limpar", null);
        Assert.All(Ler(0)["entradas"]!.AsArray(), e => Assert.True((long)e!["id"]! > antesDeLimpar));
        // DEV mode is switched off and the file deleted so the shared fixture does not keep
        // logging for later tests.
        await _prog.Http.PostAsJsonAsync("/api/dev/modo", new { ligado = false });
        File.Delete(Path.Combine(_prog.PastaXml, "dev.xml"));
    }

    [Fact]
    public void Xml_alem_da_tolerancia_nao_conta_no_status()
    {
        var velho = _prog.Xml("velho.xml", "401:C");
        // Two hours is past the one-hour tolerance, so 401 is treated as having no XML and gets
        // "1". The fresh 402 with C gets "0".
        File.SetLastWriteTime(velho, DateTime.Now.AddHours(-2));
        _prog.Xml("novo.xml", "402:C");

        var expirada = _prog.Comanda("401");
        Assert.True((bool)expirada["expirado"]!);
        Assert.Equal("1", (string)expirada["status"]!);
        var fresca = _prog.Comanda("402");
        Assert.False((bool)fresca["expirado"]!);
        Assert.Equal("0", (string)fresca["status"]!);
    }
}
