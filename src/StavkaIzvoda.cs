/*
 * Defines the row a bank-statement grid binds to and the result objects returned by parsing a
 * statement and by posting it. Notifying setters let the grid redraw account and analytics columns
 * and their warning colours as they are assigned.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace AiObrada;

/// <summary>
/// Bank-statement row bound to the grid. Konto, TipAna, SifraAna and the two colour flags raise
/// PropertyChanged; the grid does not see changes to the other properties made after binding.
/// </summary>
public class StavkaIzvoda : INotifyPropertyChanged
{
    /// <summary>
    /// Datum is kept as display text rather than a DateTime.
    /// </summary>
    public string Datum { get; set; } = "";
    public string Opis { get; set; } = "";
    public double Iznos { get; set; }
    public string Tip { get; set; } = "";
    public string Racun { get; set; } = "";

    private string _konto = "";
    public string Konto { get => _konto; set { _konto = value; Obavijesti(nameof(Konto)); } }

    /// <summary>
    /// TipAna starts as "-" rather than empty.
    /// </summary>
    private string _tipAna = "-";
    public string TipAna { get => _tipAna; set { _tipAna = value; Obavijesti(nameof(TipAna)); } }

    private int _sifraAna;
    public int SifraAna { get => _sifraAna; set { _sifraAna = value; Obavijesti(nameof(SifraAna)); } }

    private bool _kontoNepoznat;
    public bool KontoNepoznat { get => _kontoNepoznat; set { _kontoNepoznat = value; Obavijesti(nameof(KontoNepoznat)); } }

    private bool _nedostajeSifra;
    public bool NedostajeSifra { get => _nedostajeSifra; set { _nedostajeSifra = value; Obavijesti(nameof(NedostajeSifra)); } }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Setters call this even when the new value equals the old one, so every assignment raises an
    /// event.
    /// </summary>
    private void Obavijesti(string ime) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(ime));
}

public class RezultatParsiranjaIzvoda
{
    public bool Uspjesno { get; set; }
    public string Poruka { get; set; } = "";
    public List<StavkaIzvoda> Stavke { get; set; } = new();
    public string BrojIzvoda { get; set; } = "";
    /// <summary>
    /// Defaults to today's date when the parser does not set one.
    /// </summary>
    public System.DateTime DatumIzvoda { get; set; } = System.DateTime.Today;
    public string RacunFirme { get; set; } = "";

    /// <summary>
    /// Null means no bank account suggestion was found.
    /// </summary>
    public string? PrijedlogKontaBanke { get; set; }
}

public class RezultatKnjizenjaIzvoda
{
    /// <summary>
    /// BrojNaloga identifies the posted order. Poruka carries the outcome text.
    /// </summary>
    public bool Uspjesno { get; set; }
    public int BrojNaloga { get; set; }
    public string Poruka { get; set; } = "";
}
