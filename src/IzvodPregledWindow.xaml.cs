/*
 * Shows a bank statement for review and posts it. Rows come from one of two paths: the chosen
 * pages (photos or PDFs) are read by AiClient.ProcitajIzvod and then parsed by
 * IzvodKnjizenjeService.ParsirajIzvod, or PopuniPodacima fills in lines that were already read.
 * The window holds the page paths, the row collection bound to the grid and the company account
 * taken from the statement. The user then fixes the account, analytic type or partner code of
 * single rows, and each fix recounts the summary. Posting sends a snapshot of the rows with the
 * bank account, date and number, and the window closes on success. AiRedPregleda is a separate
 * invoice-line row whose setters raise change notifications for the values derived from them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace AiObrada
{
    public partial class IzvodPregledWindow : Window
    {
        /// <summary>
        /// Page paths from the last accepted file selection, in sorted order; the send button reads
        /// exactly this list.
        /// </summary>
        private readonly List<string> _putanje = new List<string>();

        /// <summary>
        /// Rows shown in the grid; because it is observable, each Add or Clear shows up at once
        /// without rebinding.
        /// </summary>
        private readonly ObservableCollection<StavkaIzvoda> _redovi = new ObservableCollection<StavkaIzvoda>();

        // Račun firme koji je čitač prepoznao sa samog izvoda - knjiženje ga traži, pa ga čuvamo uz stavke
        private string _racunFirme = "";

        // True kada je izvod uspješno proknjižen
        public bool Potvrdjeno { get; private set; }

        public IzvodPregledWindow()
        {
            InitializeComponent();
            // Binding once here is enough, since every later path only clears and refills the same
            // collection.
            GridStavke.ItemsSource = _redovi;

            // Default za datum knjiženja je danas; dok se ne popuni pročitanim izvodom
            dpDatumIzvoda.SelectedDate = DateTime.Today;
        }

        // Popunjava prozor stavkama koje su već pročitane (primljene sa telefona), bez ponovnog čitanja
        public void PopuniPodacima(List<StavkaIzvoda> stavke, string banka, string racunFirme,
            string brojIzvoda, DateTime? datum, string kontoBankePredlog)
        {
            // Any earlier rows are dropped first, so calling this twice replaces the rows instead
            // of appending to them.
            _redovi.Clear();
            foreach (StavkaIzvoda s in stavke) _redovi.Add(s);
            // A null account is stored as an empty string, so the header check and the posting
            // call get text here, not null.
            _racunFirme = racunFirme ?? "";
            txtBrojIzvoda.Text = brojIzvoda ?? "";
            // A null date falls back to today, the same default the constructor sets.
            dpDatumIzvoda.SelectedDate = datum ?? DateTime.Today;

            // Prijedlog konta banke, ako postoji:
            if (!string.IsNullOrWhiteSpace(kontoBankePredlog)) txtKontoBanke.Text = kontoBankePredlog;

            PanelZaglavlje.Visibility = Visibility.Visible;
            // If no bank is recognised, the label asks for the bank account by hand and turns
            // orange; otherwise it shows the bank and, if known, the company account in green.
            lblBanka.Text = string.IsNullOrWhiteSpace(banka)
                ? "📱 Primljeno sa telefona — banka nije prepoznata, upiši konto banke ručno"
                : "📱 Primljeno sa telefona — Banka: " + banka + (string.IsNullOrWhiteSpace(racunFirme) ? "" : "   •   Račun firme: " + racunFirme);
            lblBanka.Foreground = string.IsNullOrWhiteSpace(banka) ? Brushes.DarkOrange : Brushes.DarkGreen;

            // Recounting also turns posting on whenever at least one row arrived.
            OsvjeziSazetak();
            lblStatus.Foreground = Brushes.DarkGreen;
            lblStatus.Text = $"✔ {_redovi.Count} transakcija primljeno sa telefona. Provjeri konta prije knjiženja.";
        }

        // ============================================================
        //  Odabir strana izvoda (foto ili PDF)
        // ============================================================
        private void BtnOdaberi_Click(object sender, RoutedEventArgs e)
        {
            // Izvod može imati više strana - višestruki odabir podržan
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Odaberi strane izvoda banke",
                Multiselect = true,
                Filter = "Slike i PDF (*.jpg;*.jpeg;*.png;*.webp;*.pdf)|*.jpg;*.jpeg;*.png;*.webp;*.pdf|Svi fajlovi (*.*)|*.*"
            };
            if (dlg.ShowDialog() != true) return;

            // Sorting by name puts pages in file-name order, so the files must be named to sort
            // correctly. Ordinal comparison puts "strana10" before "strana2".
            var odabrane = dlg.FileNames.OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
            // A selection over the limit is rejected whole, and the earlier selection and its
            // label stay as they were.
            if (odabrane.Count > AiClient.MaxStrana)
            {
                MessageBox.Show($"Najviše {AiClient.MaxStrana} strana po izvodu, a odabrano je {odabrane.Count}.",
                    "AiObrada", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _putanje.Clear();
            _putanje.AddRange(odabrane);
            lblFajl.Text = _putanje.Count == 1
                ? System.IO.Path.GetFileName(_putanje[0])
                : $"{_putanje.Count} strana: " + string.Join(", ", _putanje.Select(System.IO.Path.GetFileName));
            // Reading is possible only after a valid selection, so the send handler's empty-list
            // guard is a fallback.
            btnPosalji.IsEnabled = true;
            lblStatus.Text = "";
        }

        // ============================================================
        //  Slanje izvoda AI-ju
        // ============================================================
        private async void BtnPosalji_Click(object sender, RoutedEventArgs e)
        {
            // Nothing has been chosen yet, so there is nothing to read.
            if (_putanje.Count == 0) return;

            // All three actions are off while the read runs, so the page list and rows cannot
            // change under it.
            btnPosalji.IsEnabled = false;
            btnOdaberi.IsEnabled = false;
            btnKnjizi.IsEnabled = false;
            Napredak.Visibility = Visibility.Visible;
            lblStatus.Foreground = Brushes.Black;
            lblStatus.Text = "Čitanje traje obično 10 do 40 sekundi…";

            // Results from an earlier read are removed before the new one starts, and the header
            // hides until fresh data arrives.
            _redovi.Clear();
            PanelZaglavlje.Visibility = Visibility.Hidden;

            // Awaiting keeps the window responsive while the pages are read, which can take tens
            // of seconds.
            AiIzvodRezultat ai = await AiClient.ProcitajIzvod(_putanje);
            Napredak.Visibility = Visibility.Hidden;
            // After a good read both stay off until the lines are matched, so a second read
            // cannot clear the grid while this one is still filling it.
            btnPosalji.IsEnabled = !ai.Uspjeh;
            btnOdaberi.IsEnabled = !ai.Uspjeh;

            // On a failed read both buttons have just been turned back on, so the user can pick
            // other pages or retry right away.
            if (!ai.Uspjeh)
            {
                lblStatus.Foreground = Brushes.Firebrick;
                lblStatus.Text = "✖ " + ai.Poruka;
                return;
            }

            // The read result is turned into statement rows in a second awaited step; page
            // selection stays blocked until it returns.
            RezultatParsiranjaIzvoda rez = await IzvodKnjizenjeService.ParsirajIzvod(ai);
            btnPosalji.IsEnabled = true;
            btnOdaberi.IsEnabled = true;
            if (!rez.Uspjesno)
            {
                lblStatus.Foreground = Brushes.Firebrick;
                lblStatus.Text = "✖ " + rez.Poruka;
                return;
            }

            // Rows are added only after both steps succeed, so a failure leaves the grid empty.
            foreach (StavkaIzvoda s in rez.Stavke) _redovi.Add(s);

            // Zaglavlje:
            _racunFirme = rez.RacunFirme;
            txtBrojIzvoda.Text = rez.BrojIzvoda;
            // Statement number and date from the parse overwrite whatever the header held before.
            dpDatumIzvoda.SelectedDate = rez.DatumIzvoda;

            // Konto banke koji je čitač prepoznao sa izvoda - samo ako nije već upisan ručno:
            if (!string.IsNullOrWhiteSpace(rez.PrijedlogKontaBanke) && string.IsNullOrWhiteSpace(txtKontoBanke.Text))
                txtKontoBanke.Text = rez.PrijedlogKontaBanke;

            // Banka ispred:
            PanelZaglavlje.Visibility = Visibility.Visible;
            // The label uses the bank and account from the read result, not from the parse result.
            lblBanka.Text = string.IsNullOrWhiteSpace(ai.Banka)
                ? "Banka nije prepoznata — upiši konto banke ručno"
                : "Banka: " + ai.Banka + (string.IsNullOrWhiteSpace(ai.RacunFirme) ? "" : "   •   Račun firme: " + ai.RacunFirme);
            lblBanka.Foreground = string.IsNullOrWhiteSpace(ai.Banka) ? Brushes.DarkOrange : Brushes.DarkGreen;

            OsvjeziSazetak();
            lblStatus.Foreground = Brushes.DarkGreen;
            // Any note from the reader is added after the success message so the user sees it
            // before posting.
            string napomena = string.IsNullOrWhiteSpace(ai.Napomene) ? "" : " ⚠ Napomena AI-a: " + ai.Napomene;
            lblStatus.Text = $"✔ Pročitano {_redovi.Count} transakcija. Provjeri konta prije knjiženja." + napomena;
        }

        // Sažetak pročitanog izvoda - koliko transakcija i koliko konta/komitenta ostalo za ručno srediti
        private void OsvjeziSazetak()
        {
            int ukupno = _redovi.Count;
            // Rows with an unknown account are counted here; the summary names them orange.
            int bezKonta = _redovi.Count(r => r.KontoNepoznat);
            // Rows missing a partner code are counted separately; one row can appear in both
            // counts.
            int bezKomitenta = _redovi.Count(r => r.NedostajeSifra);
            lblSazetak.Text = $"Transakcija: {ukupno}"
                + (bezKonta > 0 ? $"   •   {bezKonta} sa nepoznatim kontom (narandžasto)" : "")
                + (bezKomitenta > 0 ? $"   •   {bezKomitenta} bez šifre komitenta (roze)" : "");
            // Posting needs at least one row; e.g. 0 rows leaves the button off even with a bank
            // account typed in.
            btnKnjizi.IsEnabled = ukupno > 0;
        }

        // ============================================================
        //  Ručna izmjena za odabranu stavku
        // ============================================================
        private void BtnPromijeniKonto_Click(object sender, RoutedEventArgs e)
        {
            // No selected row, or a selected item of another type, only shows a hint.
            if (GridStavke.SelectedItem is not StavkaIzvoda red)
            {
                MessageBox.Show("Prvo odaberi red u tabeli.", "AiObrada", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The dialog opens on the row's current account so the search starts from it.
            var dlg = new KontaPretragaDialog(red.Konto) { Owner = this };
            if (dlg.ShowDialog() != true) return;

            // Cancelling the dialog leaves the row unchanged; a chosen account also clears the
            // unknown flag so the summary count drops.
            red.Konto = dlg.OdabraniKonto;
            red.KontoNepoznat = false;
            OsvjeziSazetak();
        }

        private async void BtnPromijeniKomitenta_Click(object sender, RoutedEventArgs e)
        {
            if (GridStavke.SelectedItem is not StavkaIzvoda red)
            {
                MessageBox.Show("Prvo odaberi red u tabeli.", "AiObrada", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Bez tipa analitike ne zna se u kojem šifrarniku tražiti komitenta
            if (red.TipAna == "-")
            {
                MessageBox.Show("Prvo odaberi tip analitike (dugme 'Tip analitike...') — bez njega ne znam u kojoj vrsti šifrarnika da tražim.",
                    "AiObrada", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dlg = new KomitentPretragaDialog(red.Opis, red.TipAna) { Owner = this };
            // A cancelled dialog, or one closed without a code, changes nothing.
            if (dlg.ShowDialog() != true || !dlg.OdabranaSifra.HasValue) return;

            // A chosen code clears the missing-code flag, and the summary is recounted.
            red.SifraAna = dlg.OdabranaSifra.Value;
            red.NedostajeSifra = false;
            OsvjeziSazetak();
        }

        private async void BtnPromijeniTipAna_Click(object sender, RoutedEventArgs e)
        {
            if (GridStavke.SelectedItem is not StavkaIzvoda red)
            {
                MessageBox.Show("Prvo odaberi red u tabeli.", "AiObrada", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Partner types are loaded each time the dialog opens, and the row's current type is
            // passed in as the starting choice.
            var dlg = new TipAnalitikeDialog(await IzvodKnjizenjeService.UcitajTipoveKomitenata(), red.TipAna) { Owner = this };
            if (dlg.ShowDialog() != true) return;

            // Picking the same type again keeps the existing partner code.
            if (dlg.OdabraniTip != red.TipAna)
            {
                red.TipAna = dlg.OdabraniTip;
                // Promjena tipa briše ranije izabranu šifru komitenta:
                red.SifraAna = 0;
                // "-" means no analytic type, so no code is owed; any other type now needs a new
                // code, so the row counts as missing one.
                red.NedostajeSifra = red.TipAna != "-";
                OsvjeziSazetak();
            }
        }

        // ============================================================
        //  Knjiženje izvoda
        // ============================================================
        private async void BtnKnjizi_Click(object sender, RoutedEventArgs e)
        {
            // Without a bank account the posting is not tried, and focus goes to the field to fill
            // it in.
            if (string.IsNullOrWhiteSpace(txtKontoBanke.Text))
            {
                MessageBox.Show("Unesi konto banke prije knjiženja.", "AiObrada", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtKontoBanke.Focus();
                return;
            }

            // A copy of the rows is sent, so the call works on a fixed list rather than the live
            // grid collection.
            List<StavkaIzvoda> stavke = _redovi.ToList();
            string kontoBanke = txtKontoBanke.Text.Trim();
            // If no date is selected, today's date is used. The statement number is sent trimmed.
            // Posting stays off during the call, so a second click cannot post the statement twice.
            btnKnjizi.IsEnabled = false;
            RezultatKnjizenjaIzvoda rezKnj = await IzvodKnjizenjeService.KnjiziIzvod(stavke, kontoBanke, dpDatumIzvoda.SelectedDate ?? DateTime.Today, txtBrojIzvoda.Text.Trim(), _racunFirme);
            // The button comes back on in both outcomes, so after an error the user can fix rows
            // and post again.
            btnKnjizi.IsEnabled = true;

            if (!rezKnj.Uspjesno)
            {
                MessageBox.Show(rezKnj.Poruka, "Greška pri knjiženju", MessageBoxButton.OK, MessageBoxImage.Error);
                return; // prozor ostaje otvoren da korisnik može ispraviti stavke
            }

            MessageBox.Show($"Izvod uspješno proknjižen! Nalog br. {rezKnj.BrojNaloga}.", "Uspjeh", MessageBoxButton.OK, MessageBoxImage.Information);
            // The flag is set before closing, so a caller that checks it after Show or ShowDialog
            // sees the success.
            Potvrdjeno = true;
            ZatvoriProzor(true);
        }

        private void BtnOdustani_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling marks the result as not posted, even if an earlier posting try failed.
            Potvrdjeno = false;
            ZatvoriProzor(false);
        }

        // Zatvaranje funkcionise bez obzira da li je otvoren kao modalni dijalog (ShowDialog)
        // ili kao obican prozor (Show)
        private void ZatvoriProzor(bool rezultat)
        {
            // WPF throws InvalidOperationException when DialogResult is set on a window not opened
            // with ShowDialog, so this works for both ways of opening.
            try { DialogResult = rezultat; }
            catch (InvalidOperationException) { /* prozor nije modalni - nema DialogResult */ }
            Close();
        }
    }

    // ---------------- Red pregleda stavki sa fakture ----------------
    public class AiRedPregleda : INotifyPropertyChanged
    {
        public string NazivSaFakture { get; set; } = "";
        public string Barkod { get; set; } = "";
        public string Jm { get; set; } = "kom";
        /// <summary>
        /// Default VAT rate in percent, used by Marza to take VAT out of the retail price.
        /// </summary>
        public decimal PdvStopa { get; set; } = 17;

        // Both notify, so a row matched by hand shows its code, article and colour at once.
        private string _nazivRobe = "";
        public string NazivRobe { get => _nazivRobe; set { _nazivRobe = value; Obavijesti(nameof(NazivRobe)); } }
        private int? _sifraRobe;
        public int? SifraRobe { get => _sifraRobe; set { _sifraRobe = value; Obavijesti(nameof(SifraRobe)); } }

        public decimal Kolicina { get; set; }
        public decimal Cijena { get; set; }
        public decimal Rabat { get; set; }
        // Iznos = Količina * Cijena
        public decimal Iznos => Math.Round(Kolicina * Cijena, 2);
        public event PropertyChangedEventHandler? PropertyChanged;
        private void Obavijesti(string ime) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(ime));

        private decimal _predlozenaMp;
        public int RedniBroj { get; set; }

        // Način spajanja sa artiklom; prazno znači da artikal nije pronađen
        public string NacinSpajanja
        {
            get => _nacinSpajanja;
            // ArtikalPrikaz and BojaStatusa are worked out from this value, so all three are
            // announced to keep the grid cells current.
            set { _nacinSpajanja = value; Obavijesti(nameof(NacinSpajanja)); Obavijesti(nameof(ArtikalPrikaz)); Obavijesti(nameof(BojaStatusa)); }
        }

        public decimal PredlozenaMp
        {
            get => _predlozenaMp;
            // Marza depends on this price, so its change is announced as well.
            set { _predlozenaMp = value; Obavijesti(nameof(PredlozenaMp)); Obavijesti(nameof(Marza)); }
        }
        public string Napomena
        {
            get => _napomena;
            set { _napomena = value; Obavijesti(nameof(Napomena)); }
        }

        // Marža u procentima: MP cijena bez PDV-a u odnosu na nabavnu cijenu
        public decimal Marza
        {
            get
            {
                // A zero or negative purchase or retail price gives 0 instead of dividing by zero.
                if (Cijena <= 0 || PredlozenaMp <= 0) return 0;
                // Example: Cijena 10, PredlozenaMp 17.55, PdvStopa 17 gives 17.55 / 1.17 = 15,
                // then (15 − 10) / 10 × 100 = 50.0.
                return Math.Round(((PredlozenaMp / (1 + PdvStopa / 100m)) - Cijena) / Cijena * 100m, 1);
            }
        }

        /// <summary>
        /// Empty means no match; "naziv" shows the article with a warning to check it; any other
        /// value shows name and code as a plain match.
        /// </summary>
        public string ArtikalPrikaz => string.IsNullOrEmpty(NacinSpajanja)
            ? "⚠ NIJE PRONAĐEN — dvoklik za izbor"
            : $"{NazivRobe}  ({SifraRobe}){(NacinSpajanja == "naziv" ? "  ⚠ po nazivu, provjeri" : "")}";

        /// <summary>
        /// Red when not found, orange for a match by name, green for any other match method.
        /// </summary>
        public Brush BojaStatusa => string.IsNullOrEmpty(NacinSpajanja)
            ? Brushes.Firebrick
            : (NacinSpajanja == "naziv" ? Brushes.DarkOrange : Brushes.DarkGreen);

        private string _nacinSpajanja = "";
        private string _napomena = "";
    }
}
