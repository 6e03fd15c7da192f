/*
 * Lets the user pick a row of the Komitenti table whose TIP equals the dialog's type, or add a new
 * one, and hands the chosen SIFRA back through OdabranaSifra. Loading the window and every text
 * change both run Pretrazi, which queries up to 100 rows and fills dgKomitenti. A double-click or
 * the select button passes the selected row's SIFRA to Potvrdi, which stores it, sets DialogResult
 * to true and closes the window. BtnDodajNovi_Click asks for a name and PDV through
 * NoviKomitentDijalog, writes a Komitenti row and a komitentivozila row in one transaction, then
 * confirms the new code the same way.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Data.SqlClient;

namespace AiObrada
{
    /// <summary>
    /// One grid row holding SIFRA, NAZ1 and konto, where NULL text columns are read as empty
    /// strings.
    /// </summary>
    public class RedKomitenta
    {
        public int Sifra { get; set; }
        public string Naziv { get; set; } = "";
        public string Konto { get; set; } = "";
    }

    public partial class KomitentPretragaDialog : Window
    {
        /// <summary>
        /// Stays null until Potvrdi runs, so the caller should read it only after ShowDialog
        /// returns true.
        /// </summary>
        public int? OdabranaSifra { get; private set; }
        private readonly string _tip;

        public KomitentPretragaDialog(string pocetnaPretraga = "", string tip = "K")
        {
            InitializeComponent();
            txtPretraga.Text = pocetnaPretraga ?? "";
            // A null, blank or "-" type falls back to "K", so tip "-" queries TIP = 'K'. _tip
            // feeds @t in every query and insert below.
            _tip = string.IsNullOrWhiteSpace(tip) || tip == "-" ? "K" : tip;
            Title = $"Odaberi ili dodaj komitenta (tip: {_tip})";
            // The first search runs once the window is loaded, so an initial term shows matching
            // rows straight away.
            Loaded += async (_, _) => await Pretrazi();
        }

        private async void TxtPretraga_TextChanged(object sender, TextChangedEventArgs e)
        {
            await Pretrazi();
        }

        /// <summary>
        /// Runs on every keystroke and overlapping calls are not cancelled; only a query for the
        /// current text sets the grid. Errors are swallowed and leave an empty grid.
        /// </summary>
        private async Task Pretrazi()
        {
            string connStr = DbConnection.DobijConnString();
            if (string.IsNullOrWhiteSpace(connStr)) return;

            string pojam = (txtPretraga.Text ?? "").Trim();
            var lista = new List<RedKomitenta>();

            try
            {
                using var conn = new SqlConnection(connStr);
                await conn.OpenAsync();

                string sql;
                SqlCommand cmd;
                // An empty term lists the first 100 rows of this type, ordered by NAZ1.
                if (string.IsNullOrWhiteSpace(pojam))
                {
                    sql = "SELECT TOP 100 SIFRA, NAZ1, konto FROM Komitenti WHERE TIP=@t ORDER BY NAZ1";
                    cmd = new SqlCommand(sql, conn);
                    cmd.Parameters.AddWithValue("@t", _tip);
                }
                else if (int.TryParse(pojam, out int sifra))
                {
                    // A numeric term matches either the exact SIFRA or a name containing the
                    // digits. For "12" this returns SIFRA 12 plus any NAZ1 like '%12%'.
                    sql = "SELECT TOP 100 SIFRA, NAZ1, konto FROM Komitenti WHERE TIP=@t AND (SIFRA = @s OR NAZ1 LIKE @n) ORDER BY NAZ1";
                    cmd = new SqlCommand(sql, conn);
                    cmd.Parameters.AddWithValue("@t", _tip);
                    cmd.Parameters.AddWithValue("@s", sifra);
                    cmd.Parameters.AddWithValue("@n", "%" + pojam + "%");
                }
                else
                {
                    // Any other term is a substring match on NAZ1 only.
                    sql = "SELECT TOP 100 SIFRA, NAZ1, konto FROM Komitenti WHERE TIP=@t AND NAZ1 LIKE @n ORDER BY NAZ1";
                    cmd = new SqlCommand(sql, conn);
                    cmd.Parameters.AddWithValue("@t", _tip);
                    cmd.Parameters.AddWithValue("@n", "%" + pojam + "%");
                }

                // Disposes whichever command the branch above built, together with its reader.
                using (cmd)
                using (var reader = await cmd.ExecuteReaderAsync())
                    while (await reader.ReadAsync())
                        lista.Add(new RedKomitenta
                        {
                            Sifra = Convert.ToInt32(reader.GetValue(0)),
                            Naziv = reader.IsDBNull(1) ? "" : reader.GetString(1),
                            Konto = reader.IsDBNull(2) ? "" : reader.GetString(2)
                        });
            }
            catch { }

            // Drops a result whose term no longer matches the box. If "ab" is typed and then
            // "abc", a late "ab" query returns here and the grid keeps the "abc" rows.
            if (pojam != (txtPretraga.Text ?? "").Trim()) return;
            dgKomitenti.ItemsSource = lista;
        }

        private void DgKomitenti_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Only a selected RedKomitenta confirms, so a double-click with nothing selected does
            // nothing.
            if (dgKomitenti.SelectedItem is RedKomitenta red) Potvrdi(red.Sifra);
        }

        private void BtnOdaberi_Click(object sender, RoutedEventArgs e)
        {
            if (dgKomitenti.SelectedItem is RedKomitenta red) { Potvrdi(red.Sifra); return; }
            MessageBox.Show("Odaberi komitenta iz liste.", "AiObrada", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Every confirm path ends here. Setting DialogResult makes ShowDialog return true to the
        /// caller before the window closes.
        /// </summary>
        private void Potvrdi(int sifra)
        {
            OdabranaSifra = sifra;
            DialogResult = true;
            Close();
        }

        // Doda novog komitenta direktno u bazu (rucni fallback) — kad se komitent koji treba ne nalazi u listi/pretrazi.
        // Pita naziv + PDV%, upisuje u Komitenti + kreira prazan standardni red u komitentivozila.
        private async void BtnDodajNovi_Click(object sender, RoutedEventArgs e)
        {
            // The new-entry dialog starts with the current search text. Cancelling it ends here
            // with no database work.
            var dlg = new NoviKomitentDijalog(txtPretraga.Text.Trim()) { Owner = this };
            if (dlg.ShowDialog() != true) return;
            string connStr = DbConnection.DobijConnString();
            if (string.IsNullOrWhiteSpace(connStr)) { MessageBox.Show("Nema veze sa bazom.", "AiObrada", MessageBoxButton.OK, MessageBoxImage.Error); return; }
            try
            {
                using var conn = new SqlConnection(connStr);
                await conn.OpenAsync();
                // The client and its vehicle row are written together or not at all.
                using var trans = conn.BeginTransaction();
                int novaSifra;
                // The new code is the highest SIFRA of this TIP plus one, read inside the
                // transaction. With no rows ISNULL gives 0, so the first code is 1; with a maximum
                // of 57 the new code is 58.
                using (var cmdMax = new SqlCommand("SELECT ISNULL(MAX(SIFRA), 0) + 1 FROM Komitenti WHERE TIP=@t", conn, trans))
                {
                    cmdMax.Parameters.AddWithValue("@t", _tip);
                    novaSifra = Convert.ToInt32(await cmdMax.ExecuteScalarAsync());
                }
                // The PDV value goes into NAZ3, while konto, SIFOPST, PROTUKONTO, PDV and SYNC get
                // the fixed values listed.
                string insSql = @"INSERT INTO Komitenti
                    (TIP, SIFRA, NAZ1, NAZ3, konto, SIFOPST, PROTUKONTO, PDV, SYNC)
                    VALUES (@t, @s, @naz, @pdv, '2110', 0, '4320', 1, 0)";
                using (var cmdIns = new SqlCommand(insSql, conn, trans))
                {
                    cmdIns.Parameters.AddWithValue("@t", _tip);
                    cmdIns.Parameters.AddWithValue("@s", novaSifra);
                    cmdIns.Parameters.AddWithValue("@naz", dlg.Naziv);
                    cmdIns.Parameters.AddWithValue("@pdv", dlg.Pdv);
                    await cmdIns.ExecuteNonQueryAsync();
                }
                // Standardni prazan red u komitentivozila za novog komitenta.
                string vozSql = "INSERT INTO komitentivozila (TIPKOM, SIFKOM, SIFRA, TIP, REGOZNAKA, SYNC) VALUES (@t, @s, 0, '-', 'NEPOZNATO', 0)";
                // If this insert fails, the client row is rolled back too and the dialog does not
                // close.
                using (var cmdV = new SqlCommand(vozSql, conn, trans))
                {
                    cmdV.Parameters.AddWithValue("@t", _tip);
                    cmdV.Parameters.AddWithValue("@s", novaSifra);
                    await cmdV.ExecuteNonQueryAsync();
                }
                // Commit comes before Potvrdi, so the dialog closes only after both rows are
                // stored.
                trans.Commit();
                Potvrdi(novaSifra);
            }
            catch (Exception ex) { MessageBox.Show("Komitent se nije mogao dodati:\n\n" + ex.Message, "AiObrada", MessageBoxButton.OK, MessageBoxImage.Error); }
        }
    }
}
