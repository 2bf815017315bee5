/*
 * Plain data holders with no logic of their own. SnapshotPainel carries a folder path, counters,
 * setting flags and a list of ComandaVisual entries. Each ComandaVisual describes one item by id,
 * status, file names and boolean markers.
 */
using System.Text.Json.Serialization; 
using System.Collections.Generic;

namespace ControladorCatracaEvo 
{ 
    /// <summary>
    /// Every string defaults to empty and every list to a new empty instance, so a freshly built
    /// object has no null members to guard against.
    /// </summary>
    public class ComandaVisual 
    { 
        public string Id { get; set; } = "";

        /// <summary>
        /// Unlike the other strings, Status starts as "1" rather than empty.
        /// </summary>
        public string Status { get; set; } = "1";

        public string Matricula { get; set; } = "";

        public string Arquivo { get; set; } = "";

        public List<string> Arquivos { get; set; } = new List<string>();

        public string DataRef { get; set; } = "";

        public bool TemL { get; set; }

        public bool TemC { get; set; }

        public bool Conflito { get; set; }

        public bool Expirado { get; set; }

        public bool NaCatraca { get; set; }

        public bool TemConsumoIgnorado { get; set; }

        public double IdadeMinutos { get; set; }

        public List<string> ArquivosIgnorados { get; set; } = new List<string>();
    } 
    
    public class SnapshotPainel 
    { 
        public string Pasta { get; set; } = ""; 

        public bool PastaExiste { get; set; } 

        public int TotalArquivos { get; set; } 

        public int Livres { get; set; } 

        public int Bloqueadas { get; set; } 

        public int Expiradas { get; set; } 

        public int SoNoDisco { get; set; } 

        public string GeradoEm { get; set; } = ""; 

        public double ToleranciaXmlHoras { get; set; }

        public bool InverterLogica { get; set; }

        public bool PriorizarLiberacao { get; set; }

        public bool ModoDev { get; set; }

        public bool CargaConcluida { get; set; }

        /// <summary>
        /// Starts as an empty list, never null, so callers can add or enumerate without a check.
        /// </summary>
        public List<ComandaVisual> Comandas { get; set; } = new List<ComandaVisual>(); 
    } 
} 
