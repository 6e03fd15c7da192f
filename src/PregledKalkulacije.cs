/*
 * Plain data holders for previewing an incoming invoice before a calculation is posted: an outcome
 * flag with a message, one supplier and a list of items. None of them has logic; every string
 * starts empty and the nested object and list start as new instances.
 */
using System.Collections.Generic;

namespace AiObrada;

/// <summary>
/// Pregled ulazne fakture prije knjiženja kalkulacije: dobavljač i stavke kako su nađeni u bazi.
/// </summary>
public class PregledKalkulacije
{
    public bool Uspjesno { get; set; }
    public string Poruka { get; set; } = "";
    /// <summary>
    /// Both start as empty instances, so a consumer can read Dobavljac and Stavke without null
    /// checks even when Uspjesno is false.
    /// </summary>
    public PregledDobavljaca Dobavljac { get; set; } = new();
    public List<PregledStavke> Stavke { get; set; } = new();
}

public class PregledDobavljaca
{
    public string Naziv { get; set; } = "";
    public string Jib { get; set; } = "";
    public string PdvBroj { get; set; } = "";
    public string Adresa { get; set; } = "";
    public string BrojRacuna { get; set; } = "";
    /// <summary>
    /// The invoice date and the payment term are held as text, not as parsed dates.
    /// </summary>
    public string DatumRacuna { get; set; } = "";
    public bool PostojiUBazi { get; set; }
    public int SifraKomitenta { get; set; }
    public string Djelatnost { get; set; } = "";
    public string PttGrad { get; set; } = "";
    public string Telefoni { get; set; } = "";
    public string Ziro1 { get; set; } = "";
    public string Ziro2 { get; set; } = "";
    public string RokPlacanja { get; set; } = "";
}

public class PregledStavke
{
    public string Barkod { get; set; } = "";
    public string Naziv { get; set; } = "";
    public double Kolicina { get; set; }
    public double Nc { get; set; }
    public string Jmj { get; set; } = "";
    public double Rabat { get; set; }
    public bool PostojiUBazi { get; set; }
    public int SifraRobe { get; set; }
    public double OrijentacionaCijena { get; set; }
}
