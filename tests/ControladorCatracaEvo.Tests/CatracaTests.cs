/*
 * Runs the controller program end to end against a simulated turnstile. Each test builds a Catraca
 * from registration:RFID pairs and a Controlador bound to it, sometimes with a hook that changes
 * one config key before start. It then writes XML files into the watched folder, types commands
 * into the turnstile and waits on the text either process prints, on the status the turnstile
 * holds, or on XML files disappearing. Where a test has two scenarios, the first pair sits in
 * using blocks and is disposed before the second pair starts, so each scenario begins with fresh
 * processes and config.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace ControladorCatracaEvo.Tests;

// Os trabalhos do Worker de ponta a ponta: o programa na sua pasta e a catraca simulada de stubs/.
public class CatracaTests
{
    [Fact]
    public async Task Hardware_nao_oficial_e_avisado_e_so_vai_para_a_lista_negra_com_a_trava()
    {
        // With the default config, a turnstile whose hardware is not recognised only produces a
        // warning: the controller keeps sending it the RCAR request, so the connection is not
        // dropped.
        using (var catraca = new Catraca("101:123456"))
        using (var prog = new Controlador(catraca))
        {
            prog.Processo.Esperar("Hardware incompatível");
            catraca.Processo.Esperar("<< 01+RCAR+00+10]0"); // comunicação mantida
        }

        // With the lock on, the controller connects once and then cuts the turnstile off.
        using var travada = new Catraca("101:123456");
        using var travado = new Controlador(travada, c => c["BloquearHardwareNaoAutorizado"] = true);
        travada.Processo.Esperar("Controlador desconectado");
        // Sleeping past the reconnect interval and still counting exactly one connection shows the
        // turnstile stayed blacklisted. The missing RQ+C text shows that command never reached it.
        Thread.Sleep(4000); // mais que o intervalo de reconexão
        Assert.Equal(1, travada.Processo.Contar("Controlador conectado"));
        Assert.DoesNotContain("01+RQ+00+C", travada.Processo.Texto);

        // com a trava desligada pelo painel, a recarga tira a catraca da lista negra
        var cfg = JsonNode.Parse(await travado.Http.GetStringAsync("/api/config"))!.AsObject();
        // The config is read back from the panel and posted whole, so only the lock flag changes.
        // The panel JSON uses camelCase keys, while the constructor hook writes PascalCase keys
        // straight into the file.
        cfg["bloquearHardwareNaoAutorizado"] = false;
        Assert.Equal(HttpStatusCode.OK, (await travado.Http.PostAsJsonAsync("/api/config", cfg)).StatusCode);
        // A paid XML plus an exit by RFID can only delete the file if the reload restored contact
        // with the turnstile, so the deletion is how the test sees the blacklist lifted.
        var paga = travado.Xml("m101.xml", "101:L");
        travada.Digitar("saida 123456");
        Ambiente.Ate(() => !File.Exists(paga), "XML apagado depois de desligar a trava", 20, () => travado.Processo.Texto);
    }

    [Fact]
    public void Base_de_cartoes_marca_as_comandas_que_estao_na_catraca()
    {
        // 101 and 102 are registrations and 123456 and 654321 are their RFIDs. The XML lists one
        // card by registration, one by RFID, and 999, which the turnstile does not hold.
        using var catraca = new Catraca("101:123456", "102:654321");
        using var prog = new Controlador(catraca);
        prog.Xml("mesa.xml", "101:L", "654321:L", "999:L");

        Assert.Equal("101", (string)prog.Comanda("101")["matricula"]!);
        // Looking up the RFID 654321 returns registration 102 and marks it as on the turnstile, so
        // the card base matches either key.
        var pelaRfid = prog.Comanda("654321");
        Assert.True((bool)pelaRfid["naCatraca"]!);
        Assert.Equal("102", (string)pelaRfid["matricula"]!);
        Assert.False((bool)prog.Comanda("999")["naCatraca"]!);
    }

    [Fact]
    public void Status_do_xml_chega_na_catraca_conforme_a_prioridade()
    {
        using (var catraca = new Catraca("101:123456", "102:654321"))
        using (var prog = new Controlador(catraca))
        {
            // A single C entry blocks 101, which shows up as status "0" on the turnstile.
            prog.Xml("m101.xml", "101:C");
            catraca.EsperarStatus("101", "0");
            // Waiting for the batch confirmation before rewriting m101.xml keeps the second status
            // change apart from the first.
            prog.Processo.Esperar("Lote confirmado com sucesso");
            // The same file now holds both C and L for 101. With PriorizarLiberacao on by default,
            // the conflict resolves to "1".
            prog.Xml("m101.xml", "101:C", "101:L");
            catraca.EsperarStatus("101", "1");
            // 999 is absent from the turnstile, so the controller only logs that it is not
            // registered.
            prog.Xml("m999.xml", "999:C");
            prog.Processo.Esperar("Comanda 999 não está cadastrada na coletora");
        }

        using var semPrioridade = new Catraca("101:123456");
        // With priority off, the same C plus L conflict must stay blocked.
        using var rigido = new Controlador(semPrioridade, c => c["PriorizarLiberacao"] = false);
        rigido.Xml("m101.xml", "101:C");
        semPrioridade.EsperarStatus("101", "0");
        rigido.Xml("m101.xml", "101:C", "101:L");
        // The BLOQ decision for 101 is awaited a second time so the rewritten file has surely been
        // processed before status "0" is checked again.
        rigido.Processo.Esperar("101 -> BLOQ", 2);
        semPrioridade.EsperarStatus("101", "0");
    }

    [Fact]
    public void Saida_apaga_o_xml_da_comanda_livre_e_a_logica_invertida_bloqueia_de_novo()
    {
        using (var catraca = new Catraca("101:123456", "102:654321"))
        using (var prog = new Controlador(catraca, c => c["InverterLogica"] = true))
        {
            var paga = prog.Xml("m101.xml", "101:L");
            var aberta = prog.Xml("m102.xml", "102:C");
            catraca.EsperarStatus("101", "1");
            catraca.EsperarStatus("102", "0");

            // The exit is typed by RFID, and the controller maps it to comanda 101 and deletes its
            // paid XML.
            catraca.Digitar("saida 123456");
            Ambiente.Ate(() => !File.Exists(paga), "XML da comanda paga apagado");
            // With its XML gone, 101 has no L or C entry left. Inverted logic maps that case to
            // "0" (normal logic gives "1"), so the card is blocked again.
            catraca.EsperarStatus("101", "0");

            // 102 still has open consumption, so the exit is denied and its XML must survive.
            catraca.Digitar("saida 654321");
            prog.Processo.Esperar("Acesso Negado (Com Consumo): 102");
            Assert.True(File.Exists(aberta));
        }

        using var guarda = new Catraca("101:123456");
        // With DeletarXmlAoSair off, an exit of a paid comanda must leave the file in place.
        using var semApagar = new Controlador(guarda, c => c["DeletarXmlAoSair"] = false);
        var xml = semApagar.Xml("m101.xml", "101:L");
        // Here the exit is typed by registration, not RFID.
        guarda.Digitar("saida 101");
        semApagar.Processo.Esperar("SAÍDA! Comanda: 101");
        // The half-second pause gives a wrong deletion time to happen before the file is checked.
        Thread.Sleep(500);
        Assert.True(File.Exists(xml));
    }
}

/// <summary>
/// Covers turnstile events and cleanups that happen while the controller is stopped, disconnected
/// or reloading. The turnstile's NSR event numbers mark which events already exist.
/// </summary>
public class RecuperacaoTests
{
    [Fact]
    public void Saida_durante_programa_parado_ou_queda_de_rede_e_recuperada_pelo_nsr()
    {
        using var catraca = new Catraca("101:123456", "102:654321");
        // The initial entry gives the turnstile history before the controller first connects, so
        // the controller starts from NSR 1 and not from an empty log.
        catraca.Digitar("entrada 999"); // a catraca já tem histórico (NSR 1)
        catraca.Processo.Esperar("Evento NSR 1");
        using var prog = new Controlador(catraca);

        // While the controller is stopped, the exit becomes NSR 2 and the four entries become NSR
        // 3 to 6.
        prog.Parar();
        var parado = prog.Xml("m101.xml", "101:L");
        catraca.Digitar("saida 123456");
        for (int i = 0; i < 4; i++) catraca.Digitar("entrada 999"); // mais eventos offline que a varredura de segurança cobre
        catraca.Processo.Esperar("Evento NSR 6");
        prog.Iniciar();
        // The XML only disappears if the controller, on restart, still finds the exit at NSR 2
        // behind four newer events.
        Ambiente.Ate(() => !File.Exists(parado), "XML apagado depois que o programa voltou", 20, () => prog.Processo.Texto);

        // After the simulated network drop, the two XMLs written are held back rather than
        // applied, and the exit at NSR 7 happens while the link is down.
        catraca.Digitar("queda");
        prog.Processo.Esperar("Queda de rede registrada");
        var queda = prog.Xml("m101b.xml", "101:L");
        prog.Xml("m102.xml", "102:C");
        prog.Processo.Esperar("retido(s) no Buffer de Retenção");
        catraca.Digitar("saida 101");
        catraca.Processo.Esperar("Evento NSR 7");
        catraca.Digitar("volta");
        // After the link returns, the held exit must delete m101b.xml and the held open comanda
        // must block 102. The longer wait limit covers the reconnection.
        Ambiente.Ate(() => !File.Exists(queda), "XML apagado depois da volta da rede", 40, () => prog.Processo.Texto);
        catraca.EsperarStatus("102", "0");
    }

    [Fact]
    public async Task Limpeza_manual_e_agendada_so_no_dia_marcado()
    {
        int hoje = (int)DateTime.Now.DayOfWeek;
        // Schedules a cleanup for the given weekday at a minute chosen so the scheduler's
        // 30-second checks cannot straddle a minute change.
        DateTime Agendar(JsonObject c, int dia)
        {
            // o agendador confere a cada 30 s desde a partida: escolhe a conferência longe da virada do minuto
            var partida = DateTime.Now.AddSeconds(1.5);
            // Checks fall on the start's second and that second plus 30, and this picks the one
            // whose second lies in 15..44. For example, a start at second 50 gives (80 % 60) = 20,
            // so +30 is used and the check lands at second 20. A start at second 20 gives 50,
            // which is out of range, so +60 is used and the check lands at second 20 of the next
            // minute.
            var conferencia = partida.AddSeconds((partida.Second + 30) % 60 is >= 15 and < 45 ? 30 : 60);
            c["LimpezaAutomaticaXml"] = true;
            c["HorarioLimpezaXml"] = conferencia.ToString("HH:mm");
            c["DiasLimpezaXml"] = new JsonArray(dia);
            return conferencia;
        }

        DateTime conferenciaHoje = default, conferenciaOutro = default;
        // Both controllers run without a turnstile. They differ only in the scheduled day: today,
        // or (hoje + 1) % 7, which wraps Saturday (6) to Sunday (0).
        using var agendado = new Controlador(null, c => conferenciaHoje = Agendar(c, hoje));
        var xmlHoje = agendado.Xml("a.xml", "501:C");
        using var outroDia = new Controlador(null, c => conferenciaOutro = Agendar(c, (hoje + 1) % 7));
        var xmlOutro = outroDia.Xml("b.xml", "502:C");

        Ambiente.Ate(() => !File.Exists(xmlHoje), "limpeza agendada", 90, () => agendado.Processo.Texto);
        // Waiting five seconds past the other controller's check shows its cleanup had its chance
        // and skipped the file because the day did not match.
        Ambiente.Ate(() => DateTime.Now > conferenciaOutro.AddSeconds(5), "conferência do outro dia", 90);
        Assert.True(File.Exists(xmlOutro));

        // The manual cleanup ignores the schedule and must empty the folder of every .xml.
        var r = await outroDia.Http.PostAsync("/api/limpar-xml", null);
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        Assert.Empty(Directory.GetFiles(outroDia.PastaXml, "*.xml"));
    }

    [Fact]
    public async Task Recarga_pela_config_e_pelos_reinicios_reconecta_e_aplica_as_regras()
    {
        using var catraca = new Catraca("101:123456", "102:654321");
        catraca.Digitar("entrada 999");
        catraca.Processo.Esperar("Evento NSR 1");
        using var prog = new Controlador(catraca);
        // 101 is in conflict (C plus L), which resolves to "1" under the default priority, while
        // 102 is paid.
        prog.Xml("m101.xml", "101:C", "101:L");
        var paga = prog.Xml("m102.xml", "102:L");
        catraca.EsperarStatus("101", "1");

        var aberto = await prog.Http.GetAsync("/api/config");
        var cfg = JsonNode.Parse(await aberto.Content.ReadAsStringAsync())!.AsObject();
        cfg["priorizarLiberacao"] = false;
        // The save is not awaited, so the turnstile can register a turn while the controller is
        // disconnected and reloading. That exit of 102 must still be processed once the reload
        // ends.
        var salvar = prog.Http.PostAsJsonAsync("/api/config", cfg);
        catraca.Processo.Esperar("Controlador desconectado");
        catraca.Digitar("saida 654321"); // giro enquanto o motor recarrega
        Assert.Equal(HttpStatusCode.OK, (await salvar).StatusCode);
        // With priority off after the reload, the 101 conflict falls back to "0".
        catraca.EsperarStatus("101", "0");
        Ambiente.Ate(() => !File.Exists(paga), "saída do meio da recarga processada", 20, () => prog.Processo.Texto);

        // The file is edited with a plain text replace, so it relies on the exact "Key": value
        // layout in config.json. If the text does not match, nothing changes and the status wait
        // below fails.
        File.WriteAllText(prog.ArquivoConfig, File.ReadAllText(prog.ArquivoConfig).Replace("\"PriorizarLiberacao\": false", "\"PriorizarLiberacao\": true"));
        await prog.Http.PostAsJsonAsync("/api/servico/reiniciar", new { modo = "motor" });
        catraca.EsperarStatus("101", "1");

        // A service restart needs the admin password, while a motor restart needs none.
        var negado = await prog.Http.PostAsJsonAsync("/api/servico/reiniciar", new { modo = "servico", senha = "errada" });
        Assert.Equal(HttpStatusCode.Unauthorized, negado.StatusCode);
        File.WriteAllText(prog.ArquivoConfig, File.ReadAllText(prog.ArquivoConfig).Replace("\"PriorizarLiberacao\": true", "\"PriorizarLiberacao\": false"));
        await prog.Http.PostAsJsonAsync("/api/servico/reiniciar", new { modo = "servico", senha = Ambiente.SENHA_ADMIN });
        catraca.EsperarStatus("101", "0");
        // The four connections are the first start, the panel reload, the motor restart and the
        // service restart.
        Assert.Equal(4, catraca.Processo.Contar("Controlador conectado"));
    }
}
