/*
 * Checks RegraStatus directly with no processes running: Calcular resolves L, C and missing
 * comandas into status "1" or "0", and EhLiberacao and EhBloqueio decide how raw event values
 * count.
 */
namespace ControladorCatracaEvo.Tests;

public class RegraStatusTests
{
    [Fact]
    public void Calcular_decide_conflito_so_L_so_C_e_comanda_ausente()
    {
        var priorizar = new ConfigData { PriorizarLiberacao = true };
        var normal = new ConfigData();
        var invertida = new ConfigData { InverterLogica = true };

        // When both L and C are set, priority picks "1" and otherwise "0". Only L gives "1" and
        // only C gives "0". With all three flags false, normal logic gives "1" and inverted logic
        // gives "0", while inverted logic leaves only L at "1".
        Assert.Equal("1", RegraStatus.Calcular(true, true, true, priorizar));
        Assert.Equal("0", RegraStatus.Calcular(true, true, true, normal));
        Assert.Equal("1", RegraStatus.Calcular(true, true, false, normal));
        Assert.Equal("0", RegraStatus.Calcular(true, false, true, priorizar));
        Assert.Equal("1", RegraStatus.Calcular(false, false, false, normal));
        Assert.Equal("0", RegraStatus.Calcular(false, false, false, invertida));
        Assert.Equal("1", RegraStatus.Calcular(true, true, false, invertida));
    }

    [Fact]
    public void Evento_le_L_e_1_como_liberacao_e_C_e_0_como_bloqueio()
    {
        // Case and surrounding spaces do not matter, and "1" counts like L. Both "consumo" and "0"
        // count like C.
        Assert.True(RegraStatus.EhLiberacao(" l "));
        Assert.True(RegraStatus.EhLiberacao("1"));
        Assert.False(RegraStatus.EhLiberacao("C"));
        Assert.True(RegraStatus.EhBloqueio("consumo"));
        Assert.True(RegraStatus.EhBloqueio("0"));
        Assert.False(RegraStatus.EhBloqueio("L"));
    }
}
