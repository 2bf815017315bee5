/*
 * Turns event codes from the comanda XML into release or block, combines what was found with the
 * settings into "1" (pass) or "0" (blocked), and judges whether an XML file is older than the
 * configured tolerance by its last write time.
 */
namespace ControladorCatracaEvo
{
    /// <summary>
    /// Regra única que decide se o cartão de uma comanda passa na catraca: "1" = LIVRE, "0" = BLOQ.
    /// </summary>
    public static class RegraStatus
    {
        public static bool EhLiberacao(string evento)
        {
            string e = (evento ?? "").Trim().ToUpperInvariant();
            // Example: " livre " becomes "LIVRE" and counts, as does "1", but "10" does not.
            return e.StartsWith("L") || e == "1";
        }

        public static bool EhBloqueio(string evento)
        {
            string e = (evento ?? "").Trim().ToUpperInvariant();
            return e.StartsWith("C") || e == "0";
        }

        public static string Calcular(bool encontrada, bool temL, bool temC, ConfigData cfg)
        {
            // Example: a comanda holding both L and C events gives "1" only when
            // PriorizarLiberacao is on.
            if (encontrada && temL && temC) return cfg.PriorizarLiberacao ? "1" : "0"; // conflito L/C
            if (encontrada && temL) return "1";
            if (encontrada && temC) return "0";
            // Sem comanda: lógica invertida mantém o cartão bloqueado até uma liberação
            return cfg.InverterLogica ? "0" : "1";
        }

        public static DateTime DataReferencia(string caminho) => File.GetLastWriteTime(caminho);

        public static bool Expirado(string caminho, ConfigData cfg) => Expirado(caminho, cfg, out _);

        public static bool Expirado(string caminho, ConfigData cfg, out TimeSpan idade)
        {
            idade = DateTime.Now - DataReferencia(caminho);
            return PassouTolerancia(idade, cfg);
        }

        public static bool Expirado(FileInfo arquivo, ConfigData cfg) => ExpiradoEm(arquivo, cfg, DateTime.Now);

        public static bool ExpiradoEm(FileInfo arquivo, ConfigData cfg, DateTime momento) => PassouTolerancia(momento - arquivo.LastWriteTime, cfg);

        /// <summary>
        /// A tolerance of zero or below disables expiry. The age must strictly exceed it, and a
        /// write time in the future never expires.
        /// </summary>
        private static bool PassouTolerancia(TimeSpan idade, ConfigData cfg) => cfg.ToleranciaXmlHoras > 0 && idade.TotalHours > cfg.ToleranciaXmlHoras;
    }
}
