/*
 * Holds a posting's outcome: success, new document number, message and an appendable log.
 */
using System.Text;

namespace AiObrada
{
    public class RezultatKnjizenja
    {
        public bool Uspjesno { get; set; }
        public int  NoviBrojDokumenta { get; set; }
        public string Poruka { get; set; } = "";
        public StringBuilder Log { get; } = new();
    }
}
