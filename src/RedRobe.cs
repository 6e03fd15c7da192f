using System.Windows;
using System.Windows.Markup;
using Microsoft.Data.SqlClient;

namespace AiObrada
{
    /// <summary>
    /// Mutable data holder with only public get/set properties and no behavior.
    /// </summary>
    public class RedRobe
    {
        public int Sifra { get; set; }
        /// <summary>
        /// Starts as an empty string rather than null, as Barkod does.
        /// </summary>
        public string Naziv { get; set; } = "";
        public string Barkod { get; set; } = "";
        public decimal Nc { get; set; }
    }
}
