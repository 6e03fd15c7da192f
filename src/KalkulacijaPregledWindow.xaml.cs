/*
 * Reviews one incoming invoice before it is posted. The header and items come either from a phone
 * through PopuniPodacima, or from image and PDF pages that the operator picks and sends to
 * AiClient to be read. Read items are matched to goods codes in the Robe table, first by barcode
 * and then by name, and the supplier is looked up in Komitenti by JIB or PDV number; the operator
 * double-clicks an unmatched row to pick the item. Each row gets a suggested retail price, and
 * posting hands only the matched rows to RacunKnjizenjeService.SnimiPregled before closing the
 * window. The supplier fields and the row collection are shared state that every read, phone fill
 * or manual change overwrites.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AiObrada
{
    public partial class KalkulacijaPregledWindow : Window
    {
        /// <summary>
        /// Becomes true only after a successful posting, and is set false again on cancel.
        /// </summary>
        public bool Potvrdjeno { get; private set; }
        /// <summary>
        /// Replaced with the built review just before posting starts, so after a failed posting it
        /// still holds that last attempt.
        /// </summary>
        public PregledKalkulacije Rezultat { get; private set; } = new PregledKalkulacije();

        /// <summary>
        /// Supplies the margin, the VAT checkbox and the object type and code used for pricing, and
        /// is passed on to the search dialog and the posting service.
        /// </summary>
        private readonly ParametriKnjizenja _parametri;
        /// <summary>
        /// Holds the sorted, validated page paths of the last accepted selection; sending does
        /// nothing while it is empty.
        /// </summary>
        private readonly List<string> _putanje = new List<string>();
        /// <summary>
        /// Bound as the grid source, so each Add or Clear shows up in the grid at once, including
        /// rows added while reading is still in progress.
        /// </summary>
        private readonly ObservableCollection<AiRedPregleda> _redovi = new ObservableCollection<AiRedPregleda>();

        /// <summary>
        /// Recognised or manually entered supplier; it supplies the JIB and PDV for the lookup and
        /// the header data written at posting.
        /// </summary>
        private AiDobavljac _prepoznatiDobavljac;
        /// <summary>
        /// Zero means no existing supplier was found, and the supplier is then posted with
        /// PostojiUBazi false.
        /// </summary>
        private int _sifraKomitenta;
        private string _nazivKomitenta = "";
        private string _brojFakture = "";
        private DateTime? _datumFakture;

        public KalkulacijaPregledWindow(ParametriKnjizenja parametri)
        {
            InitializeComponent();
            _parametri = parametri;
            GridStavke.ItemsSource = _redovi;
            // A double-click anywhere in the grid goes to manual matching, which acts on whatever
            // row is selected.
            GridStavke.MouseDoubleClick += (_, _) => SpojiRucno();
        }

        /// <summary>Popuni prozor podacima koje je mobilni telefon već pročitao i poslao.</summary>
        public void PopuniPodacima(PregledKalkulacije pregled)
        {
            // Phone data is mapped into the same supplier object the AI path fills, so the
            // supplier button and posting work the same for both sources.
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
            // When parsing fails, d stays at its default value and the date becomes null, so the
            // header shows no date and the posted DatumRacuna is empty.
            DateTime.TryParse(pregled.Dobavljac.DatumRacuna, out var d);
            _datumFakture = d == default ? null : d;

            PanelZaglavlje.Visibility = Visibility.Visible;
            // The phone's PostojiUBazi flag and supplier code are taken as given; SpojiDobavljaca
            // is not called here, so no database lookup confirms them.
            lblDobavljac.Text = pregled.Dobavljac.PostojiUBazi
                ? $"✔ POSTOJEĆI DOBAVLJAČ: {_nazivKomitenta} (šifra {_sifraKomitenta})   —   📱 primljeno sa telefona"
                : "🆕 NOVI DOBAVLJAČ: " + _nazivKomitenta + "   —   📱 primljeno sa telefona — biće dodan u šifrarnik";
            lblDobavljac.Foreground = pregled.Dobavljac.PostojiUBazi ? Brushes.DarkGreen : Brushes.DarkOrange;
            btnDobavljac.Content = pregled.Dobavljac.PostojiUBazi ? "🏢 Promijeni" : "🏢 Poveži sa postojećim";

            lblFaktura.Text = "Faktura br. " + (string.IsNullOrWhiteSpace(_brojFakture) ? "—" : _brojFakture) +
                              (_datumFakture.HasValue ? $"   •   {_datumFakture:dd.MM.yyyy}" : "");

            _redovi.Clear();
            int rb = 1;
            foreach (var s in pregled.Stavke)
            {
                // Rows are numbered from 1 in phone order, and every row gets a VAT rate of 17. A
                // code is kept only if the phone marked the item as existing, and such rows are
                // labelled naziv, so the summary counts them among the name matches to check.
                var red = new AiRedPregleda
                {
                    RedniBroj = rb++,
                    NazivSaFakture = s.Naziv,
                    Barkod = s.Barkod,
                    Jm = s.Jmj,
                    Kolicina = (decimal)s.Kolicina,
                    Cijena = (decimal)s.Nc,
                    Rabat = (decimal)s.Rabat,
                    PdvStopa = 17m,
                    SifraRobe = s.PostojiUBazi ? s.SifraRobe : null,
                    NazivRobe = s.Naziv,
                    NacinSpajanja = s.PostojiUBazi ? "naziv" : ""
                };
                // The price is computed before the row is added, so the grid never shows a row
                // without its suggestion.
                IzracunajCijenu(red);
                _redovi.Add(red);
            }

            // Refreshing the summary also enables posting when at least one row has a code.
            OsvjeziSazetak();
            lblStatus.Foreground = Brushes.DarkGreen;
            lblStatus.Text = $"✔ {_redovi.Count} stavki primljeno sa telefona. Provjeri dobavljača i stavke prije prenosa.";
        }

        // ---------- slanje fajla na AI ----------

        private void BtnOdaberi_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Odaberi strane ulazne fakture (može više odjednom)",
                Multiselect = true,
                Filter = "Slike i PDF (*.jpg;*.jpeg;*.png;*.webp;*.pdf)|*.jpg;*.jpeg;*.png;*.webp;*.pdf|Svi fajlovi (*.*)|*.*"
            };
            // When the dialog is cancelled, the earlier selection stays as it was.
            if (dlg.ShowDialog() != true) return;

            // Sorting by full path, case-insensitively, fixes the page order sent to the reader;
            // for example, a.jpg comes before B.jpg.
            var izabrano = dlg.FileNames.OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();

            // Every check below returns before _putanje is touched, so a rejected selection leaves
            // the previous valid one in place.
            if (izabrano.Count > AiClient.MaxStrana)
            {
                MessageBox.Show($"Najviše {AiClient.MaxStrana} strana po fakturi, a odabrano je {izabrano.Count}.",
                    "AiObrada", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            long ukupno = 0;
            foreach (var f in izabrano)
            {
                // Path.GetExtension returns the extension with its dot; it is lowercased, so .JPG
                // is checked the same way as .jpg.
                if (!AiClient.PodrzaniFormati.Contains(Path.GetExtension(f).ToLowerInvariant()))
                {
                    MessageBox.Show("„" + Path.GetFileName(f) + "“ nije podržan. Dozvoljeni su JPG, PNG, WEBP i PDF.",
                        "AiObrada", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                var info = new FileInfo(f);
                // Lengths are compared in bytes, while the messages show whole MB rounded down.
                if (info.Length > AiClient.MaxVelicina)
                {
                    // Integer division rounds down, so a 5,500,000-byte page is shown as 5 MB even
                    // though it exceeds a 5 MB limit in bytes.
                    MessageBox.Show($"„{info.Name}“ je {info.Length / 1024 / 1024} MB, a dozvoljeno je do {AiClient.MaxVelicina / 1024 / 1024} MB po strani.",
                        "AiObrada", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                ukupno += info.Length;
            }

            // The total is checked only after every page has passed its own format and size
            // checks.
            if (ukupno > AiClient.MaxUkupno)
            {
                MessageBox.Show($"Sve strane zajedno su {ukupno / 1024 / 1024} MB, a dozvoljeno je do {AiClient.MaxUkupno / 1024 / 1024} MB.",
                    "AiObrada", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _putanje.Clear();
            _putanje.AddRange(izabrano);
            // Sizes are shown in whole KB; for example, two pages totalling 1,536,000 bytes show
            // as 1500 KB.
            lblFajl.Text = _putanje.Count == 1
                ? Path.GetFileName(_putanje[0]) + $"   ({ukupno / 1024} KB)"
                : _putanje.Count + " strana: " + string.Join(", ", _putanje.Select(Path.GetFileName)) + $"   ({ukupno / 1024} KB)";
            btnPosalji.IsEnabled = true;
            lblStatus.Text = "";
        }

        private async void BtnPosalji_Click(object sender, RoutedEventArgs e)
        {
            if (_putanje.Count == 0) return;

            // All three buttons stay off during the read, so no second send starts and no stale
            // rows can be posted while waiting.
            btnPosalji.IsEnabled = false;
            btnOdaberi.IsEnabled = false;
            btnPrenesi.IsEnabled = false;
            Napredak.Visibility = Visibility.Visible;
            lblStatus.Foreground = Brushes.Black;
            lblStatus.Text = _putanje.Count == 1
                ? "Slika je poslana — čitanje traje obično 10 do 40 sekundi…"
                : $"Poslano {_putanje.Count} strana kao jedna faktura — čitanje traje duže, do minute…";

            // The old rows are cleared before the read, so the grid is empty even when the read
            // fails.
            _redovi.Clear();
            PanelZaglavlje.Visibility = Visibility.Collapsed;

            AiRezultat rez = await AiClient.ProcitajFakturu(_putanje);

            Napredak.Visibility = Visibility.Collapsed;
            // A read with items keeps both off until its rows are matched, so a second read cannot
            // clear the grid while this one is still adding rows.
            btnPosalji.IsEnabled = !rez.Uspjeh || rez.Stavke.Count == 0;
            // Picking new files is allowed exactly when sending is.
            btnOdaberi.IsEnabled = btnPosalji.IsEnabled;

            if (!rez.Uspjeh)
            {
                lblStatus.Foreground = Brushes.Firebrick;
                lblStatus.Text = "✖ " + rez.Poruka;
                return;
            }

            // The quota line is shown only when the service reports a limit or some usage;
            // otherwise the earlier text stays.
            if (rez.Limit > 0)
                lblKvota.Text = $"Iskorišteno {rez.Potroseno} / {rez.Limit} ovaj mjesec" + (rez.PrekoKvote ? "  ⚠ preko kvote" : "");
            else if (rez.Potroseno > 0)
                lblKvota.Text = $"Iskorišteno {rez.Potroseno} ovaj mjesec";

            // A successful read with no items leaves both buttons enabled, because the state set
            // above covers this case.
            if (rez.Stavke.Count == 0)
            {
                lblStatus.Foreground = Brushes.Firebrick;
                lblStatus.Text = "✖ Nijedna stavka nije pročitana. " + (string.IsNullOrWhiteSpace(rez.Napomene) ? "Slikaj ponovo, oštrije i bolje osvijetljeno." : rez.Napomene);
                return;
            }

            // The header fields are overwritten only for a read with items, so a failed or empty
            // read keeps the previous supplier values even though the grid was cleared.
            _prepoznatiDobavljac = rez.Dobavljac;
            _brojFakture = rez.Faktura?.Broj ?? "";
            _datumFakture = rez.Faktura?.Datum;

            PanelZaglavlje.Visibility = Visibility.Visible;
            // Both the supplier lookup and the row matching reach the database, so a single
            // handler covers failures in either.
            try
            {
                // The supplier is matched first, so its label is set before any rows appear.
                await SpojiDobavljaca();

                lblFaktura.Text = "Faktura br. " + (string.IsNullOrWhiteSpace(_brojFakture) ? "—" : _brojFakture) +
                                  (_datumFakture.HasValue ? $"   •   {_datumFakture:dd.MM.yyyy}" : "") +
                                  (rez.Faktura != null && rez.Faktura.UkupnoSaPdv > 0 ? $"   •   ukupno sa PDV-om: {rez.Faktura.UkupnoSaPdv:0.00} KM" : "") +
                                  $"   •   model: {rez.Model}, {rez.TrajanjeMs / 1000.0:0.0} s" +
                                  (rez.BrojStrana > 1 ? $"   •   {rez.BrojStrana} strane" : "");

                if (!string.IsNullOrWhiteSpace(rez.Napomene))
                {
                    lblNapomene.Text = "⚠ Napomena AI-a: " + rez.Napomene;
                    lblNapomene.Visibility = Visibility.Visible;
                }
                else
                {
                    lblNapomene.Visibility = Visibility.Collapsed;
                }

                // Rows are matched one at a time, each over its own connection, and each one
                // appears in the grid only after it has been matched and priced.
                foreach (var st in rez.Stavke)
                {
                    var red = new AiRedPregleda
                    {
                        RedniBroj = st.RedniBroj,
                        NazivSaFakture = st.Naziv,
                        Barkod = st.Barkod,
                        Jm = st.Jm,
                        Kolicina = st.Kolicina,
                        Cijena = st.CijenaZaKalkulaciju,
                        Rabat = st.RabatProcenat,
                        PdvStopa = st.PdvStopa
                    };
                    await SpojiAutomatski(red);
                    IzracunajCijenu(red);
                    _redovi.Add(red);
                }
            }
            catch (Exception ex)
            {
                // An unreachable database or a failed query ends the matching with a message. The
                // rows matched so far are dropped, so half an invoice is never posted.
                _redovi.Clear();
                lblStatus.Foreground = Brushes.Firebrick;
                lblStatus.Text = "✖ Greška baze pri povezivanju: " + ex.Message;
                return;
            }
            finally
            {
                // This runs after success and also after the return in the catch block, so the
                // buttons are enabled again either way.
                btnPosalji.IsEnabled = true;
                btnOdaberi.IsEnabled = true;
            }

            // The summary is refreshed only on success; after a database error the posting button
            // stays off, as it was set before the read.
            OsvjeziSazetak();
            lblStatus.Foreground = Brushes.DarkGreen;
            lblStatus.Text = $"✔ Pročitano {rez.Stavke.Count} stavki. Provjeri svaki red prije prenosa.";
        }

        // ---------- povezivanje stavki sa šiframa robe ----------

        /// <summary>Barkod se traži prvi — on je jedino što nikad ne griješi.</summary>
        private static async Task<int?> NadjiPoBarkodu(string barkod, SqlConnection conn)
        {
            // An empty barcode skips the lookup. The barcode is trimmed, and ExecuteScalar takes
            // the first column of the first row returned.
            if (string.IsNullOrWhiteSpace(barkod)) return null;
            using var cmd = new SqlCommand("SELECT SIFROB FROM Robe WHERE BARKOD=@bar", conn);
            cmd.Parameters.AddWithValue("@bar", barkod.Trim());
            var o = await cmd.ExecuteScalarAsync();
            // A null result means no row was found, and the caller then moves on to the name
            // lookups.
            return o == null ? null : Convert.ToInt32(o);
        }

        /// <summary>
        /// Što strožije: tačno jedan rezultat, inače niko. Vraća šifru SAMO ako naziv u bazi
        /// sadrži traženi niz i takav artikal postoji tačno jedan.
        /// </summary>
        private static async Task<(int, string)?> NadjiJedanPoNazivu(string naziv, SqlConnection conn)
        {
            // The length check runs on the untrimmed name; names shorter than 4 characters are not
            // searched.
            if (string.IsNullOrWhiteSpace(naziv) || naziv.Length < 4) return null;
            // Fetching two rows is enough to tell a single match from several; for example, a name
            // that appears in two items returns null.
            using var cmd = new SqlCommand("SELECT TOP 2 SIFROB, NAZIV FROM Robe WHERE NAZIV LIKE @n", conn);
            cmd.Parameters.AddWithValue("@n", "%" + naziv.Trim() + "%");
            using var reader = await cmd.ExecuteReaderAsync();
            var rezultati = new List<(int, string)>();
            while (await reader.ReadAsync())
                rezultati.Add((Convert.ToInt32(reader.GetValue(0)), reader.GetString(1)));
            return rezultati.Count == 1 ? rezultati[0] : null;
        }

        private static async Task<string> NazivRobePoSifri(int sifra, SqlConnection conn)
        {
            using var cmd = new SqlCommand("SELECT NAZIV FROM Robe WHERE SIFROB=@s", conn);
            cmd.Parameters.AddWithValue("@s", sifra);
            // Returns an empty string when the code has no row.
            return (await cmd.ExecuteScalarAsync())?.ToString() ?? "";
        }

        /// <summary>
        /// Pokušaj automatskog povezivanja. Sve što nije sigurno ostaje nespojeno,
        /// pa operater dvoklikne red i odabere sam.
        /// </summary>
        private async Task SpojiAutomatski(AiRedPregleda red)
        {
            // Without a connection string the row simply stays unmatched, and no error is raised.
            string cs = DbConnection.DobijConnString();
            if (string.IsNullOrWhiteSpace(cs)) return;

            // Each row opens and disposes its own connection, and every return below closes it.
            using var conn = new SqlConnection(cs);
            await conn.OpenAsync();

            // 1) BARKOD — nema greške, ne traži dalje
            int? brSifra = await NadjiPoBarkodu(red.Barkod, conn);
            if (brSifra.HasValue)
            {
                red.SifraRobe = brSifra;
                red.NazivRobe = await NazivRobePoSifri(brSifra.Value, conn);
                red.NacinSpajanja = "barkod";
                return;
            }

            // 2) PUNI NAZIV — tačno jedna šifra
            var puni = await NadjiJedanPoNazivu(red.NazivSaFakture, conn);
            if (puni != null)
            {
                red.SifraRobe = puni.Value.Item1;
                red.NazivRobe = puni.Value.Item2;
                red.NacinSpajanja = "naziv";
                return;
            }

            // 3) PRVE DVIJE RIJEČI NAZIVA — tačno jedna šifra
            string[] rijeci = (red.NazivSaFakture ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (rijeci.Length >= 2)
            {
                var dvije = await NadjiJedanPoNazivu(rijeci[0] + " " + rijeci[1], conn);
                if (dvije != null)
                {
                    red.SifraRobe = dvije.Value.Item1;
                    red.NazivRobe = dvije.Value.Item2;
                    red.NacinSpajanja = "naziv";
                }
            }
        }

        // ---------- dobavljač ----------

        private async Task SpojiDobavljaca()
        {
            string cs = DbConnection.DobijConnString();
            // A missing connection string is reported the same way as an unrecognised supplier,
            // and the supplier code is reset to 0.
            if (string.IsNullOrWhiteSpace(cs) || _prepoznatiDobavljac == null)
            {
                lblDobavljac.Text = "⚠ Dobavljač nije prepoznat sa fakture";
                lblDobavljac.Foreground = Brushes.Firebrick;
                btnDobavljac.Content = "🏢 Unesi ručno";
                _sifraKomitenta = 0;
                return;
            }

            using var conn = new SqlConnection(cs);
            await conn.OpenAsync();
            // Only rows of TIP 'K' are searched, and TOP 1 takes a single supplier. An identifier
            // matches PDVBROJ or NAZ3 exactly, or appears anywhere inside NAZ3.
            using var cmd = new SqlCommand(
                @"SELECT TOP 1 SIFRA, NAZ1 FROM Komitenti
                WHERE TIP='K'
                AND (
                    (PDVBROJ = @jib AND @jib <> '')
                    OR (PDVBROJ = @pdv AND @pdv <> '')
                    OR (NAZ3 = @pdv AND @pdv <> '')
                    OR (NAZ3 = @jib AND @jib <> '')
                    OR (@jib <> '' AND NAZ3 LIKE '%' + @jib + '%')
                    OR (@pdv <> '' AND NAZ3 LIKE '%' + @pdv + '%')
                )", conn);
            // Null identifiers become empty strings, and the <> '' guards then switch off every
            // condition that uses them; with only a JIB known, only the @jib conditions can match.
            cmd.Parameters.AddWithValue("@jib", _prepoznatiDobavljac.Idb ?? "");
            cmd.Parameters.AddWithValue("@pdv", _prepoznatiDobavljac.Pdv ?? "");

            using var reader = await cmd.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                _sifraKomitenta = Convert.ToInt32(reader.GetValue(0));
                _nazivKomitenta = reader.GetString(1);
                lblDobavljac.Text = $"✔ POSTOJEĆI DOBAVLJAČ: {_nazivKomitenta} (šifra {_sifraKomitenta})";
                lblDobavljac.Foreground = Brushes.DarkGreen;
                btnDobavljac.Content = "🏢 Promijeni";
            }
            else
            {
                _sifraKomitenta = 0;
                // A supplier that is not found keeps the name that was read, and its code 0 marks
                // it as new when posting.
                _nazivKomitenta = _prepoznatiDobavljac.Naziv;
                lblDobavljac.Text = "🆕 NOVI DOBAVLJAČ: " + _prepoznatiDobavljac.Naziv +
                                    (string.IsNullOrWhiteSpace(_prepoznatiDobavljac.Idb) ? "" : "   (ID: " + _prepoznatiDobavljac.Idb + ")") +
                                    " — biće dodan u šifrarnik";
                lblDobavljac.Foreground = Brushes.DarkOrange;
                btnDobavljac.Content = "🏢 Poveži sa postojećim";
            }
        }

        private async void BtnDobavljac_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling the name prompt aborts the change, while cancelling the JIB or PDV prompt
            // gives an empty value, which removes that identifier from the lookup.
            var naziv = UnosDijalog.Prikazi("Naziv dobavljača:", "Dobavljač", _nazivKomitenta);
            if (naziv == null) return;
            var jib = UnosDijalog.Prikazi("JIB:", "Dobavljač", _prepoznatiDobavljac?.Idb ?? "") ?? "";
            var pdv = UnosDijalog.Prikazi("PDV broj:", "Dobavljač", _prepoznatiDobavljac?.Pdv ?? "") ?? "";

            // The address is the only field carried over from the previous supplier object.
            _prepoznatiDobavljac = new AiDobavljac { Naziv = naziv, Idb = jib, Pdv = pdv, Adresa = _prepoznatiDobavljac?.Adresa ?? "" };
            // The lookup runs again with the entered values, so the label may switch between an
            // existing and a new supplier.
            await SpojiDobavljaca();
        }

        // ---------- cijena ----------

        private void IzracunajCijenu(AiRedPregleda red)
        {
            // Unmatched rows get a price of 0 and a hint; posting skips them.
            if (red.SifraRobe == null)
            {
                red.PredlozenaMp = 0;
                red.Napomena = "Artikal nije spojen — dvoklik za izbor postojećeg.";
                return;
            }

            // When this option is on, the existing price for this object and item is used first
            // and rounded; a missing row, a null value or any query error falls through to the
            // margin calculation.
            if (_parametri.KoristiPostojecuCijenu)
            {
                string cs = DbConnection.DobijConnString();
                if (!string.IsNullOrWhiteSpace(cs))
                {
                    try
                    {
                        using var conn = new SqlConnection(cs);
                        conn.Open();
                        using var cmd = new SqlCommand(
                            "SELECT TOP 1 CIJENA FROM RobaKolicina WHERE TIPOBJ=@tp AND SIFOBJ=@sf AND SIFROB=@sr", conn);
                        cmd.Parameters.AddWithValue("@tp", _parametri.TipObjekta);
                        cmd.Parameters.AddWithValue("@sf", _parametri.SifraObjekta);
                        cmd.Parameters.AddWithValue("@sr", red.SifraRobe.Value);
                        var o = cmd.ExecuteScalar();
                        if (o != null && o != DBNull.Value)
                        {
                            red.PredlozenaMp = ZaokruziNa5Feninga(Convert.ToDecimal(o));
                            red.Napomena = $"Zadržana postojeća cijena {red.PredlozenaMp:0.00} KM.";
                            return;
                        }
                    }
                    catch
                    {
                        // nema pristupa RobaKolicina — računaj kao i obično
                    }
                }
            }

            // Example: a price of 10 with a 20% margin gives 12, and with the VAT checkbox and a
            // 17% rate gives 14.04, which is rounded to 14.05.
            decimal marza = (decimal)_parametri.MarzaProcenat;
            decimal nakonMarze = red.Cijena * (1 + marza / 100);
            decimal saPdv = _parametri.ImaPdvCheckbox ? nakonMarze * (1 + red.PdvStopa / 100) : nakonMarze;
            red.PredlozenaMp = ZaokruziNa5Feninga(saPdv);
            red.Napomena = $"Izračunato iz marže {marza:0.#}%.";
        }

        private static decimal ZaokruziNa5Feninga(decimal cijena)
        {
            // Divides by 0.05, rounds to a whole number and multiplies back; 14.04 gives 280.8,
            // then 281, then 14.05, and a midpoint such as 1.025 (20.5) goes up to 1.05.
            return Math.Round(cijena / 0.05m, MidpointRounding.AwayFromZero) * 0.05m;
        }

        // ---------- ručno povezivanje ----------

        private async void SpojiRucno()
        {
            // Pending cell and row edits are committed first, so the dialog and the price see the
            // values just typed.
            GridStavke.CommitEdit(DataGridEditingUnit.Row, true);
            GridStavke.CommitEdit();

            // A double-click with no selected row does nothing.
            if (!(GridStavke.SelectedItem is AiRedPregleda red)) return;

            var dlg = new RobaPretragaDialog(red.NazivSaFakture, red.Barkod, red.Cijena, red.PdvStopa, _parametri) { Owner = this };
            // A cancelled dialog, or one with no chosen code, leaves the row unchanged.
            if (dlg.ShowDialog() != true || dlg.OdabranaSifra == null) return;

            red.SifraRobe = dlg.OdabranaSifra;
            red.NazivRobe = dlg.OdabranNaziv;
            // Manual matches are labelled rucno, so the summary does not ask for them to be
            // checked by name.
            red.NacinSpajanja = "rucno";
            IzracunajCijenu(red);
            OsvjeziSazetak();
        }

        // ---------- prenos u artikle + kalkulacije ----------

        private void OsvjeziSazetak()
        {
            int ukupno = _redovi.Count;
            int spojeno = _redovi.Count(r => r.SifraRobe != null);
            int nespojeno = ukupno - spojeno;
            // This count also includes phone rows that were marked as existing, because they are
            // labelled naziv.
            int poNazivu = _redovi.Count(r => r.SifraRobe != null && r.NacinSpajanja == "naziv");

            lblSazetak.Text = $"Stavki: {ukupno}   •   spojeno: {spojeno}   •   nespojeno: {nespojeno}" +
                              (poNazivu > 0 ? $"   •   {poNazivu} spojeno po nazivu (provjeri)" : "") +
                              (nespojeno > 0 ? "\nNespojene stavke se neće prenijeti. Dvoklik na crveni red da odabereš artikal." : "");
            // Posting is possible as soon as one row is matched, even when others are not.
            btnPrenesi.IsEnabled = spojeno > 0;
        }

        private async void BtnPrenesi_Click(object sender, RoutedEventArgs e)
        {
            // Only rows with a code are posted; the others are dropped after the confirmation
            // below.
            var spojene = _redovi.Where(r => r.SifraRobe != null).ToList();
            if (spojene.Count == 0) return;

            int nespojeno = _redovi.Count - spojene.Count;
            if (nespojeno > 0)
            {
                var res = MessageBox.Show(
                    $"{nespojeno} stavki nije spojeno sa artiklima i NEĆE biti prenesene.\n\nNastaviti?",
                    "AiObrada", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (res != MessageBoxResult.Yes) return;
            }

            // The recognised supplier's name is preferred, with the stored one as a fallback, and
            // whether the supplier exists follows only from a nonzero code.
            var pregled = new PregledKalkulacije
            {
                Uspjesno = true,
                Dobavljac = new PregledDobavljaca
                {
                    Naziv = _prepoznatiDobavljac?.Naziv ?? _nazivKomitenta,
                    Jib = _prepoznatiDobavljac?.Idb ?? "",
                    PdvBroj = _prepoznatiDobavljac?.Pdv ?? "",
                    Adresa = _prepoznatiDobavljac?.Adresa ?? "",
                    BrojRacuna = _brojFakture,
                    DatumRacuna = _datumFakture?.ToString("dd.MM.yyyy") ?? "",
                    PostojiUBazi = _sifraKomitenta != 0,
                    SifraKomitenta = _sifraKomitenta
                }
            };

            foreach (var red in spojene)
            {
                // The posted name is the matched goods name, not the invoice text, and each posted
                // item is marked as existing with its code.
                pregled.Stavke.Add(new PregledStavke
                {
                    Barkod = red.Barkod,
                    Naziv = red.NazivRobe,
                    Kolicina = (double)red.Kolicina,
                    Nc = (double)red.Cijena,
                    Jmj = red.Jm,
                    Rabat = (double)red.Rabat,
                    PostojiUBazi = true,
                    SifraRobe = red.SifraRobe!.Value
                });
            }

            Rezultat = pregled;

            btnPrenesi.IsEnabled = false;
            lblStatus.Foreground = Brushes.Black;
            lblStatus.Text = "Knjiženje u toku...";

            var rez = await RacunKnjizenjeService.SnimiPregled(pregled, _parametri);

            // The button is enabled again whether posting succeeded or failed, so a failed posting
            // can be retried.
            btnPrenesi.IsEnabled = true;

            if (!rez.Uspjesno)
            {
                lblStatus.Foreground = Brushes.Firebrick;
                lblStatus.Text = "✖ " + rez.Poruka;
                MessageBox.Show(rez.Poruka, "Greška pri knjiženju", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            MessageBox.Show($"Uspješno proknjiženo! Dokument 21-{rez.NoviBrojDokumenta}.", "Uspjeh", MessageBoxButton.OK, MessageBoxImage.Information);
            Potvrdjeno = true;
            // The window closes only after a successful posting.
            ZatvoriProzor(true);
        }

        private void BtnOdustani_Click(object sender, RoutedEventArgs e)
        {
            Potvrdjeno = false;
            ZatvoriProzor(false);
        }

        // Otvoren preko Window.ShowDialog() — DialogResult se postavi, prozor se sam zatvori.
        // Otvoren preko obicnog Show() — DialogResult baca
        // InvalidOperationException; u tom slucaju samo zovi Close() umjesto da padne pozivajuca forma.
        private void ZatvoriProzor(bool rezultat)
        {
            try { DialogResult = rezultat; }
            catch (InvalidOperationException) { }
            Close();
        }
    }
}
