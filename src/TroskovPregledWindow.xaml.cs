/*
 * A window that turns one expense bill into a posting. The user either picks up to
 * AiClient.MaxStrana image or PDF pages, which AiClient.ProcitajTrosak reads and
 * TroskovKnjizenjeService.PripremiPregled turns into a preview, or PopuniPodacima fills the same
 * state from a ready PregledTroska. The fields hold the supplier and invoice header between
 * reading and posting, and the grid rows can be edited in place. BtnPrenesi_Click rebuilds a
 * PregledTroska from those fields and rows and passes it to SnimiPregled, and Potvrdjeno reports
 * the outcome. UnosDijalog is a small prompt built in code and used to rename the supplier.
 */
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace AiObrada;

public partial class TroskovPregledWindow : Window
{
    /// <summary>
    /// Set to true only after SnimiPregled succeeds and to false on cancel, so callers can read it
    /// even when DialogResult could not be set.
    /// </summary>
    public bool Potvrdjeno { get; private set; }

    /// <summary>
    /// This is the grid's ItemsSource, so Clear and Add here redraw the grid directly; the totals
    /// and the posting button are recomputed from it in OsvjeziSazetak.
    /// </summary>
    private readonly ObservableCollection<StavkaTroska> _redovi = new();
    private readonly List<string> _putanje = new();
    private AiDobavljac? _prepoznatiDobavljac;
    /// <summary>
    /// A value of 0 means no existing supplier is linked; BtnPrenesi_Click turns it into
    /// PostojiUBazi = false, and a rename resets it to 0.
    /// </summary>
    private int _sifraKomitenta;
    private string _nazivKomitenta = "";
    private string _brojFakture = "";
    private DateTime? _datumFakture;

    public TroskovPregledWindow()
    {
        InitializeComponent();
        GridStavke.ItemsSource = _redovi;
        // A double-click anywhere in the grid opens the account picker for whichever row is
        // selected.
        GridStavke.MouseDoubleClick += (_, _) => OdaberiKonto();
        dpDatumKnjizenja.SelectedDate = DateTime.Today;
    }

    /// <summary>Puni prozor odgovorom sa telefona bez slanja na AI API.</summary>
    public void PopuniPodacima(PregledTroska pregled)
    {
        _prepoznatiDobavljac = new AiDobavljac
        {
            Naziv = pregled.Dobavljac.Naziv,
            Idb = pregled.Dobavljac.Jib,
            Pdv = pregled.Dobavljac.PdvBroj,
            Adresa = pregled.Dobavljac.Adresa
        };
        _sifraKomitenta = pregled.Dobavljac.SifraKomitenta;
        _nazivKomitenta = pregled.Dobavljac.Naziv;
        _brojFakture = pregled.Dobavljac.BrojRacuna;
        // TryParse leaves datum at default when the text is empty or unparseable, and the next
        // line maps default to null, so no date is shown and the posting date falls back to today.
        DateTime.TryParse(pregled.Dobavljac.DatumRacuna, out var datum);
        _datumFakture = datum == default ? null : datum;
        dpDatumKnjizenja.SelectedDate = _datumFakture ?? DateTime.Today;

        PanelZaglavlje.Visibility = Visibility.Visible;
        // The label is rebuilt first and the phone marker appended afterwards, because
        // OsvjeziPrikazDobavljaca overwrites lblDobavljac.Text.
        OsvjeziPrikazDobavljaca(pregled.Dobavljac.PostojiUBazi);
        lblDobavljac.Text += "   —   📱 primljeno sa telefona";
        lblFaktura.Text = "Faktura br. " + (string.IsNullOrWhiteSpace(_brojFakture) ? "—" : _brojFakture) +
                          (_datumFakture.HasValue ? $"   •   {_datumFakture:dd.MM.yyyy}" : "");

        // Clearing first means a repeated call replaces the rows instead of appending to them.
        _redovi.Clear();
        foreach (var s in pregled.Stavke) _redovi.Add(s);
        OsvjeziSazetak();

        lblStatus.Foreground = System.Windows.Media.Brushes.DarkGreen;
        lblStatus.Text = $"✔ {_redovi.Count} stavki primljeno sa telefona. Provjeri konto po redu prije knjiženja.";
    }

    private async void OdaberiKonto()
    {
        // Both commits end any open cell or row edit before the selected row is read, so the grid
        // is not still editing the row whose Konto the picker replaces.
        GridStavke.CommitEdit(DataGridEditingUnit.Row, true);
        GridStavke.CommitEdit();
        if (GridStavke.SelectedItem is not StavkaTroska stavka) return;
        var odabir = new KontoPretragaDialog { Owner = this };
        if (odabir.ShowDialog() != true) return;
        stavka.Konto = odabir.OdabraniKonto;
        // Marking the row as manual removes it from the count of automatically recognised accounts
        // in the summary.
        stavka.KontoAutomatski = false;
        OsvjeziSazetak();
    }

    private void BtnOdaberi_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "Odaberi strane računa troška",
            Multiselect = true,
            Filter = "Slike i PDF (*.jpg;*.jpeg;*.png;*.webp;*.pdf)|*.jpg;*.jpeg;*.png;*.webp;*.pdf|Svi fajlovi (*.*)|*.*"
        };
        if (dlg.ShowDialog() != true) return;
        // Ordinal, case-insensitive order sends pages by file name, e.g. "a10.jpg" comes before
        // "a2.jpg", and "B.pdf" comes after "a.pdf".
        var izabrano = dlg.FileNames.OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
        // The limit is checked before _putanje changes, so a rejected pick keeps the previous
        // selection and the send button as they were.
        if (izabrano.Count > AiClient.MaxStrana)
        {
            MessageBox.Show($"Najviše {AiClient.MaxStrana} strana po računu, a odabrano je {izabrano.Count}.",
                "AiObrada", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        _putanje.Clear();
        _putanje.AddRange(izabrano);
        lblFajl.Text = _putanje.Count == 1
            ? Path.GetFileName(_putanje[0])
            : $"{_putanje.Count} strana: {string.Join(", ", _putanje.Select(Path.GetFileName))}";
        btnPosalji.IsEnabled = true;
        lblStatus.Text = "";
    }

    private async void BtnPosalji_Click(object sender, RoutedEventArgs e)
    {
        if (_putanje.Count == 0) return;
        // All three buttons are off while the read runs, so the selection cannot change and a
        // half-built result cannot be posted.
        btnPosalji.IsEnabled = false;
        btnOdaberi.IsEnabled = false;
        btnPrenesi.IsEnabled = false;
        Napredak.Visibility = Visibility.Visible;
        lblStatus.Foreground = System.Windows.Media.Brushes.Black;
        lblStatus.Text = "Čitanje traje obično 10 do 40 sekundi…";
        // The old rows and header are removed up front; on failure the window stays empty rather
        // than showing data from a previous bill.
        _redovi.Clear();
        PanelZaglavlje.Visibility = Visibility.Collapsed;

        var ai = await AiClient.ProcitajTrosak(_putanje);
        Napredak.Visibility = Visibility.Collapsed;
        // Only send and pick are re-enabled; posting stays off until OsvjeziSazetak finds at least
        // one row. After a good read they wait for the preview too, so a second read cannot clear
        // the grid while this one is still filling it.
        btnPosalji.IsEnabled = !ai.Uspjeh;
        btnOdaberi.IsEnabled = !ai.Uspjeh;

        if (!ai.Uspjeh)
        {
            lblStatus.Foreground = System.Windows.Media.Brushes.Firebrick;
            lblStatus.Text = "✖ " + ai.Poruka;
            return;
        }

        // The invoice number and date come from the AI result, while the supplier code and name
        // are taken from the preview below.
        _prepoznatiDobavljac = ai.Dobavljac;
        _brojFakture = ai.Faktura?.Broj ?? "";
        _datumFakture = ai.Faktura?.Datum;

        var pregled = await TroskovKnjizenjeService.PripremiPregled(ai);
        // Both buttons come back regardless of the preview outcome, so the user can re-pick or
        // resend after an error.
        btnPosalji.IsEnabled = true;
        btnOdaberi.IsEnabled = true;
        if (!pregled.Uspjesno)
        {
            lblStatus.Foreground = System.Windows.Media.Brushes.Firebrick;
            lblStatus.Text = "✖ " + pregled.Poruka;
            return;
        }

        _sifraKomitenta = pregled.Dobavljac.SifraKomitenta;
        _nazivKomitenta = pregled.Dobavljac.Naziv;
        PanelZaglavlje.Visibility = Visibility.Visible;
        OsvjeziPrikazDobavljaca(pregled.Dobavljac.PostojiUBazi);
        // Duration is shown in seconds with one decimal: TrajanjeMs = 12345 displays as "12.3 s"
        // (decimal separator per current culture).
        lblFaktura.Text = $"Faktura br. {(string.IsNullOrWhiteSpace(_brojFakture) ? "—" : _brojFakture)}" +
                          (_datumFakture.HasValue ? $"   •   {_datumFakture:dd.MM.yyyy}" : "") +
                          $"   •   model: {ai.Model}, {ai.TrajanjeMs / 1000.0:0.0} s";
        // The rows were cleared at the start of this handler, so this fills an empty list.
        foreach (var s in pregled.Stavke) _redovi.Add(s);
        OsvjeziSazetak();

        lblStatus.Foreground = System.Windows.Media.Brushes.DarkGreen;
        lblStatus.Text = $"✔ Pročitano {_redovi.Count} stavki. Provjeri konto po redu prije knjiženja.";
    }

    private void OsvjeziPrikazDobavljaca(bool postojiUBazi)
    {
        if (postojiUBazi)
        {
            lblDobavljac.Text = $"✔ POSTOJEĆI DOBAVLJAČ: {_nazivKomitenta} (šifra {_sifraKomitenta})";
            lblDobavljac.Foreground = System.Windows.Media.Brushes.DarkGreen;
            btnDobavljac.Content = "🏢 Promijeni";
        }
        else
        {
            // The ID part appears only when the recognised supplier has a non-blank Idb; reaching
            // it means _prepoznatiDobavljac is not null, because a null supplier makes the check
            // above true.
            lblDobavljac.Text = $"🆕 NOVI DOBAVLJAČ: {_nazivKomitenta}" +
                                (string.IsNullOrWhiteSpace(_prepoznatiDobavljac?.Idb) ? "" : $"   (ID: {_prepoznatiDobavljac!.Idb})") +
                                " — biće dodan u šifrarnik";
            lblDobavljac.Foreground = System.Windows.Media.Brushes.DarkOrange;
            btnDobavljac.Content = "🏢 Poveži sa postojećim";
        }
    }

    private void BtnDobavljac_Click(object sender, RoutedEventArgs e)
    {
        // Cancel returns null and leaves everything unchanged; any confirmed text, even the same
        // name, drops the link to the existing supplier, so it is posted as a new one.
        var unos = UnosDijalog.Prikazi("Naziv dobavljača:", "Dobavljač", _nazivKomitenta);
        if (unos == null) return;
        _nazivKomitenta = unos;
        _sifraKomitenta = 0;
        OsvjeziPrikazDobavljaca(false);
    }

    private void OsvjeziSazetak()
    {
        // Example: rows with Iznos 10.50 and 4.25, one of them automatic, show "Stavki: 2 •
        // ukupno: 14.75 KM • 1 konta…", and posting is enabled because the count is above zero.
        var ukupno = _redovi.Sum(r => r.Iznos);
        var prepoznato = _redovi.Count(r => r.KontoAutomatski);
        lblSazetak.Text = $"Stavki: {_redovi.Count}   •   ukupno: {ukupno:0.00} KM   •   {prepoznato} konta prepoznata automatski (provjeri prije knjiženja).";
        btnPrenesi.IsEnabled = _redovi.Count > 0;
    }

    private async void BtnDodajKonto_Click(object sender, RoutedEventArgs e)
    {
        var dijalog = new KontoUnosDijalog("", "") { Owner = this };
        if (dijalog.ShowDialog() != true) return;
        // This only stores a keyword-to-account mapping through the service; rows already in the
        // grid keep their current Konto.
        var uspjeh = await TroskovKnjizenjeService.DodajKontoMapiranje(dijalog.KljucnaRijec, dijalog.Konto, dijalog.Opis);
        MessageBox.Show(uspjeh ? "Konto dodan." : "Greška pri dodavanju konta.", "AiObrada",
            MessageBoxButton.OK, uspjeh ? MessageBoxImage.Information : MessageBoxImage.Error);
    }

    private async void BtnPrenesi_Click(object sender, RoutedEventArgs e)
    {
        // The first row with a blank Konto stops posting and is named in the warning; later blank
        // rows show up on the next attempt.
        var bezKonta = _redovi.FirstOrDefault(r => string.IsNullOrWhiteSpace(r.Konto));
        if (bezKonta != null)
        {
            MessageBox.Show($"Stavka „{bezKonta.Opis}“ nema unesen konto — popuni prije knjiženja.",
                "AiObrada", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The document is rebuilt from the window's state, not from the earlier preview, so
        // supplier renames and grid edits are what gets saved; PostojiUBazi follows from a
        // non-zero supplier code.
        var pregled = new PregledTroska
        {
            Uspjesno = true,
            Dobavljac = new PregledDobavljaca
            {
                Naziv = _nazivKomitenta,
                Jib = _prepoznatiDobavljac?.Idb ?? "",
                PdvBroj = _prepoznatiDobavljac?.Pdv ?? "",
                Adresa = _prepoznatiDobavljac?.Adresa ?? "",
                BrojRacuna = _brojFakture,
                DatumRacuna = _datumFakture?.ToString("dd.MM.yyyy") ?? "",
                PostojiUBazi = _sifraKomitenta != 0,
                SifraKomitenta = _sifraKomitenta
            },
            Stavke = _redovi.ToList()
        };

        // An empty posting date falls back to today. Posting stays off during the call, so a second
        // click cannot post the expense twice.
        btnPrenesi.IsEnabled = false;
        var rezultat = await TroskovKnjizenjeService.SnimiPregled(pregled, dpDatumKnjizenja.SelectedDate ?? DateTime.Today);
        // The button comes back after a failed posting so the user can retry; on success the
        // window closes anyway.
        btnPrenesi.IsEnabled = true;
        if (!rezultat.Uspjesno)
        {
            MessageBox.Show(rezultat.Poruka, "Greška pri knjiženju", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        MessageBox.Show($"Trošak uspješno proknjižen! BRDOK: {rezultat.NoviBrojDokumenta}.", "Uspjeh", MessageBoxButton.OK, MessageBoxImage.Information);
        Potvrdjeno = true;
        ZatvoriProzor(true);
    }

    private void BtnOdustani_Click(object sender, RoutedEventArgs e)
    {
        Potvrdjeno = false;
        ZatvoriProzor(false);
    }

    private void ZatvoriProzor(bool rezultat)
    {
        // WPF throws InvalidOperationException when DialogResult is set on a window not opened
        // with ShowDialog; catching it lets Close still run for a modeless window.
        try { DialogResult = rezultat; } catch (InvalidOperationException) { }
        Close();
    }
}

/// <summary>Jednostavan prozor za unos jednog teksta (naziv dobavljača). WPF prozori nemaju ugrađen InputBox.</summary>
public static class UnosDijalog
{
    /// <summary>
    /// Returns the entered text when OK is pressed, or Enter via IsDefault; it returns null on
    /// Otkaži, Esc via IsCancel, or the window being closed.
    /// </summary>
    public static string? Prikazi(string poruka, string naslov, string podrazumijevano = "")
    {
        var prozor = new Window
        {
            Title = naslov,
            Width = 380,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize
        };
        var panel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(16) };
        panel.Children.Add(new System.Windows.Controls.TextBlock { Text = poruka, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 0, 0, 8) });
        var unos = new System.Windows.Controls.TextBox { Text = podrazumijevano, Margin = new System.Windows.Thickness(0, 0, 0, 12) };
        panel.Children.Add(unos);

        var reda = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        var dugmeOk = new System.Windows.Controls.Button { Content = "OK", Width = 70, Margin = new System.Windows.Thickness(0, 0, 8, 0), IsDefault = true };
        var dugmeOtkazi = new System.Windows.Controls.Button { Content = "Otkaži", Width = 70, IsCancel = true };
        reda.Children.Add(dugmeOk);
        reda.Children.Add(dugmeOtkazi);
        panel.Children.Add(reda);
        prozor.Content = panel;

        // Only the OK handler sets this flag; every other way out of ShowDialog leaves it false,
        // which maps to null below.
        var potvrdjeno = false;
        dugmeOk.Click += (_, _) => { potvrdjeno = true; prozor.DialogResult = true; };
        // Focusing and selecting the default text lets typing replace the current name at once.
        unos.Focus();
        unos.SelectAll();
        prozor.ShowDialog();
        return potvrdjeno ? unos.Text : null;
    }
}
