/*
 * Checks how Configuracao notices a hand-edited config.json and how it adds its name to a hosts
 * file.
 */
namespace ControladorCatracaEvo.Tests;

public class ConfiguracaoTests
{
    [Fact]
    public void Edicao_manual_do_config_e_avisada_uma_vez()
    {
        // config.json is resolved against the current directory, so each run works in a new temp
        // folder.
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("config").FullName);
        Configuracao.Salvar(new ConfigData(), null);
        // The first check after saving sets the baseline. Of the two checks after the hand edit,
        // only one may log the warning.
        Configuracao.VerificarAlteracaoExterna(null);
        File.WriteAllText("config.json", "{ \"PortaWeb\": 9100 }");
        Configuracao.VerificarAlteracaoExterna(null);
        Configuracao.VerificarAlteracaoExterna(null);

        string log = File.ReadAllText(Directory.GetFiles(@"C:\SistemaRestaurante\Logs", "Log_*.txt").Single());
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(log, "alterado fora do painel"));
        Assert.Equal(9100, Configuracao.Carregar().PortaWeb);
    }

    [Fact]
    public void NomeNoHosts_acrescenta_a_linha_uma_so_vez()
    {
        string hosts = Path.GetTempFileName();
        File.WriteAllText(hosts, "127.0.0.1 localhost\n");
        Assert.Equal("catraca", Configuracao.NomeNoHosts(hosts));
        Assert.Equal("catraca", Configuracao.NomeNoHosts(hosts));
        Assert.Single(File.ReadAllLines(hosts), l => l.Trim() == "127.0.0.1 catraca");
        // A hosts path under a regular file cannot be read, and the call returns an empty string
        // instead of throwing.
        Assert.Equal("", Configuracao.NomeNoHosts(Path.Combine(hosts, "nao-existe")));
    }
}
