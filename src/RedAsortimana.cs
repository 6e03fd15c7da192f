/*
 * Plain data rows: assortments with margin bounds, and tax tariffs whose Prikaz joins code,
 * description and rate.
 */
using Microsoft.Data.SqlClient;

namespace AiObrada;

public class RedAsortimana
{
    public string Naziv { get; set; }    = "";
    public int   SifAsort { get; set; }
    public decimal MinMarz { get; set; }
    public decimal MaxMarz { get; set; }
}

public class RedTarife
{
    public string Tar  { get; set; } = "";
    public string Opis { get; set; } = "";
    public decimal Ppp { get; set; }

    /// <summary>
    /// The rate shows at most two decimals: 17.00 appears as 17% and 17.5 as 17.5%.
    /// </summary>
    public string Prikaz => $"{Tar} — {Opis} ({Ppp:0.##}%)";
    public int SifTar { get; set; }
}
