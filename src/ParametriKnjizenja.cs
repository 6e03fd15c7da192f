namespace AiObrada;

/// <summary>
/// Parametri knjiženja kalkulacije: objekat, PDV, cijena, marža i (kod dodavanja) broj
/// postojećeg dokumenta.
/// </summary>
public class ParametriKnjizenja
{
    public string TipObjekta { get; set; } = "";
    public int SifraObjekta { get; set; }
    public bool DodajNaPostojeci { get; set; }
    public bool ImaPdvCheckbox { get; set; }
    public bool KoristiPostojecuCijenu { get; set; }
    public double MarzaProcenat { get; set; }
    public int BrojDokumenta { get; set; }
}
