/*
 * Lets the user find an article in Robe by name or barcode, or register a new one, and returns its
 * code and name with DialogResult true. A search runs on load and on each text change, and returns
 * at most 50 rows. Invoice data given to the constructor is used only to prefill
 * NoviArtikalDialog. A second dialog picks one analytics type from a list.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.SqlClient;

namespace AiObrada
{
    public partial class RobaPretragaDialog : Window
    {
        public int? OdabranaSifra { get; private set; }
        public string OdabranNaziv { get; private set; } = "";

        // Podaci sa fakture — za automatski upis u novi artikal
        private readonly string  _nazivSaFakture;
        private readonly string  _barkodSaFakture;
        private readonly decimal _ncBezPdvSaFakture;
        private readonly decimal _pdvStopaSaFakture;
        private readonly ParametriKnjizenja? _parametri;

        /// <summary>
        /// A null name or barcode becomes empty. The search box starts with the invoice name, so
        /// the first search already filters by it.
        /// </summary>
        public RobaPretragaDialog(string nazivSaFakture, string barkodSaFakture = "",
                                   decimal ncBezPdvSaFakture = 0, decimal pdvStopaSaFakture = 17m,
                                   ParametriKnjizenja? parametri = null)
        {
            InitializeComponent();
            txtPretraga.Text = nazivSaFakture ?? "";
            _nazivSaFakture    = nazivSaFakture ?? "";
            _barkodSaFakture   = barkodSaFakture ?? "";
            _ncBezPdvSaFakture = ncBezPdvSaFakture;
            _pdvStopaSaFakture = pdvStopaSaFakture;
            _parametri         = parametri;
            Loaded += async (_, _) => await Pretrazi();
        }

        /// <summary>
        /// Each text change starts a new search without waiting for earlier ones.
        /// </summary>
        private async void TxtPretraga_TextChanged(object sender, TextChangedEventArgs e)
            => await Pretrazi();

        private async Task Pretrazi()
        {
            string cs = DbConnection.DobijConnString();
            // Without a connection string nothing is searched, and the grid keeps its rows.
            if (string.IsNullOrWhiteSpace(cs)) return;

            string pojam = (txtPretraga.Text ?? "").Trim();
            var lista = new List<RedRobe>();

            try
            {
                // Each call opens its own connection and is awaited from TextChanged, so
                // overlapping searches can finish out of order; only the one for the current text
                // sets the grid.
                using var conn = new SqlConnection(cs);
                await conn.OpenAsync();

                // A blank term lists the first 50 articles by name. Otherwise the term may match
                // anywhere in the name or barcode.
                string sql = string.IsNullOrWhiteSpace(pojam)
                    ? "SELECT TOP 50 SIFROB, NAZIV, BARKOD, NC FROM Robe ORDER BY NAZIV"
                    : "SELECT TOP 50 SIFROB, NAZIV, BARKOD, NC FROM Robe WHERE NAZIV LIKE @p OR BARKOD LIKE @p ORDER BY NAZIV";

                using var cmd = new SqlCommand(sql, conn);
                // The term goes in as a parameter wrapped in %, so "ulje" becomes "%ulje%". A % or
                // _ typed by the user still acts as a LIKE wildcard.
                if (!string.IsNullOrWhiteSpace(pojam)) cmd.Parameters.AddWithValue("@p", "%" + pojam + "%");
                using var reader = await cmd.ExecuteReaderAsync();
                // Only the code is required. A null name or barcode becomes empty, and a null NC
                // becomes 0.
                while (await reader.ReadAsync())
                    lista.Add(new RedRobe
                    {
                        Sifra  = Convert.ToInt32(reader.GetValue(0)),
                        Naziv  = reader.IsDBNull(1)  ? "" : reader.GetString(1),
                        Barkod = reader.IsDBNull(2)  ? "" : reader.GetString(2),
                        Nc     = reader.IsDBNull(3)  ? 0m : Convert.ToDecimal(reader.GetValue(3)),
                    });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Greška pri pretrazi Robe:\n\n" + ex.Message, "AiObrada",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // A search for text that has since changed is dropped. Otherwise this runs even after
            // an error, so a failed search shows an empty or partial list rather than the previous
            // results.
            if (pojam != (txtPretraga.Text ?? "").Trim()) return;
            dgRoba.ItemsSource = lista;
        }

        private void DgRoba_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Nothing happens unless a row is selected.
            if (dgRoba.SelectedItem is RedRobe r) Potvrdi(r.Sifra, r.Naziv);
        }

        private void BtnOdaberi_Click(object sender, RoutedEventArgs e)
        {
            if (dgRoba.SelectedItem is RedRobe r) Potvrdi(r.Sifra, r.Naziv);
            else MessageBox.Show("Odaberi artikal iz liste.", "AiObrada", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Shared by both confirm paths and the new-article path. Setting DialogResult makes
        /// ShowDialog return true.
        /// </summary>
        private void Potvrdi(int sifra, string naziv)
        {
            OdabranaSifra = sifra;
            OdabranNaziv  = naziv;
            DialogResult  = true;
            Close();
        }

        // ── Zavedi novi artikal (iz dialoga pretrage) ────────────────────────
        private void BtnZavediNovi_Click(object sender, RoutedEventArgs e)
        {
            // Koristi tekst iz tekstboxa za pretragu, ne stari nazivSaFakture
            string nazivZaArtikal = string.IsNullOrWhiteSpace(txtPretraga.Text)
                ? _nazivSaFakture
                : txtPretraga.Text.Trim();

            // Only the name comes from the search box. Barcode, price, VAT rate and parameters
            // pass through unchanged.
            var dlg = new NoviArtikalDialog(nazivZaArtikal, _barkodSaFakture,
                          _ncBezPdvSaFakture, _pdvStopaSaFakture, _parametri) { Owner = this };
            // The new article counts as chosen only if that dialog returns true and reports a
            // code.
            if (dlg.ShowDialog() == true && dlg.NovaSifra.HasValue)
                Potvrdi(dlg.NovaSifra.Value, dlg.NoviNaziv);
        }
    }

    public partial class TipAnalitikeDialog : Window
    {
        /// <summary>
        /// Stays "-" unless the user confirms with a string selected.
        /// </summary>
        public string OdabraniTip { get; private set; } = "-";

        public TipAnalitikeDialog(List<string> tipovi, string trenutni)
        {
            InitializeComponent();
            lstTipovi.ItemsSource  = tipovi;
            // A current type missing from the list falls back to "-", which selects nothing if "-"
            // is absent too.
            lstTipovi.SelectedItem = tipovi.Contains(trenutni) ? trenutni : "-";
        }

        private void LstTipovi_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
            => Potvrdi();

        private void BtnOdaberi_Click(object sender, RoutedEventArgs e)
            => Potvrdi();

        private void Potvrdi()
        {
            // With nothing selected, OdabraniTip keeps its value, but DialogResult is still true.
            if (lstTipovi.SelectedItem is string s)
                OdabraniTip = s;
            DialogResult = true;
            Close();
        }
    }
}
