/*
 * Lets the user pick an account number from the Konta table or add a new one, and returns it
 * through OdabraniKonto. Loading the window and each text change run Pretrazi, which fills dgKonta
 * with up to 100 konto/RACUN pairs. Choosing a row by double-click or button sends its konto to
 * Potvrdi, which stores it, sets DialogResult and closes the window. BtnDodajNovi_Click prompts
 * for a number. If that number already exists it is selected directly; otherwise it is inserted
 * and then confirmed.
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
    /// One grid row. Both values are trimmed when read, and NULL becomes an empty string.
    /// </summary>
    public class RedKonta
    {
        public string Konto { get; set; } = "";
        public string Racun { get; set; } = "";
    }

    public partial class KontaPretragaDialog : Window
    {
        /// <summary>
        /// Stays empty until Potvrdi sets it, and is meaningful only when ShowDialog returned true.
        /// </summary>
        public string OdabraniKonto { get; private set; } = "";

        public KontaPretragaDialog(string pocetnaPretraga = "")
        {
            InitializeComponent();
            txtPretraga.Text = pocetnaPretraga ?? "";
            Loaded += async (_, _) => await Pretrazi();
        }

        private async void TxtPretraga_TextChanged(object sender, TextChangedEventArgs e)
        {
            await Pretrazi();
        }

        /// <summary>
        /// Each keystroke starts a new query; only one for the current text sets the grid, and any
        /// error yields an empty list.
        /// </summary>
        private async Task Pretrazi()
        {
            string connStr = DbConnection.DobijConnString();
            if (string.IsNullOrWhiteSpace(connStr)) return;

            string pojam = (txtPretraga.Text ?? "").Trim();
            var lista = new List<RedKonta>();

            try
            {
                using var conn = new SqlConnection(connStr);
                await conn.OpenAsync();

                // An empty term lists the first 100 accounts ordered by konto. Otherwise the term
                // is matched as a substring of konto only, so "21" finds 2110 and 4210 but never
                // searches RACUN.
                string sql = string.IsNullOrWhiteSpace(pojam)
                    ? "SELECT TOP 100 konto, RACUN FROM Konta ORDER BY konto"
                    : "SELECT TOP 100 konto, RACUN FROM Konta WHERE konto LIKE @p ORDER BY konto";

                using var cmd = new SqlCommand(sql, conn);
                // @p is added only for the filtered query, matching the branch chosen above.
                if (!string.IsNullOrWhiteSpace(pojam)) cmd.Parameters.AddWithValue("@p", "%" + pojam + "%");
                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                    lista.Add(new RedKonta
                    {
                        Konto = reader.IsDBNull(0) ? "" : reader.GetString(0).Trim(),
                        Racun = reader.IsDBNull(1) ? "" : reader.GetString(1).Trim()
                    });
            }
            catch { }

            // A query whose term differs from the box's current trimmed text is discarded, so only
            // the latest search reaches the grid.
            if (pojam != (txtPretraga.Text ?? "").Trim()) return;
            dgKonta.ItemsSource = lista;
        }

        private void DgKonta_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (dgKonta.SelectedItem is RedKonta red) Potvrdi(red.Konto);
        }

        private void BtnOdaberi_Click(object sender, RoutedEventArgs e)
        {
            if (dgKonta.SelectedItem is RedKonta red) { Potvrdi(red.Konto); return; }
            MessageBox.Show("Odaberi konto iz liste.", "AiObrada", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Every confirm path ends here, including the add path, so ShowDialog returns true with
        /// OdabraniKonto set.
        /// </summary>
        private void Potvrdi(string konto)
        {
            OdabraniKonto = konto;
            DialogResult = true;
            Close();
        }

        // Fallback: upise konto kojeg nema u listi — INSERT u Konta popunjava samo kolonu konto, ostale kolone dobiju NULL.
        private async void BtnDodajNovi_Click(object sender, RoutedEventArgs e)
        {
            // The prompt is prefilled with the search text. Null, empty or blank input cancels
            // without touching the database.
            var novi = UnosDijalog.Prikazi("Broj novog konta:", "Novi konto", txtPretraga.Text.Trim());
            if (string.IsNullOrWhiteSpace(novi)) return;
            // Trimming here lets the existence check and the insert use the same value, so " 2110
            // " becomes "2110".
            novi = novi.Trim();
            string connStr = DbConnection.DobijConnString();
            if (string.IsNullOrWhiteSpace(connStr)) { MessageBox.Show("Nema veze sa bazom.", "AiObrada", MessageBoxButton.OK, MessageBoxImage.Error); return; }
            try
            {
                using var conn = new SqlConnection(connStr);
                await conn.OpenAsync();
                // An account that already exists is not inserted again. The user is told, and the
                // existing konto is returned as the choice.
                using (var cmdCheck = new SqlCommand("SELECT COUNT(*) FROM Konta WHERE konto = @k", conn))
                {
                    cmdCheck.Parameters.AddWithValue("@k", novi);
                    if (Convert.ToInt32(await cmdCheck.ExecuteScalarAsync()) > 0)
                    {
                        MessageBox.Show("Konto " + novi + " već postoji — možeš ga samo odabrati iz liste.", "AiObrada", MessageBoxButton.OK, MessageBoxImage.Information);
                        Potvrdi(novi);
                        return;
                    }
                }
                using (var cmdIns = new SqlCommand("INSERT INTO Konta (konto) VALUES (@k)", conn))
                {
                    cmdIns.Parameters.AddWithValue("@k", novi);
                    await cmdIns.ExecuteNonQueryAsync();
                }
                // This line is reached only after the insert succeeds. On any exception the
                // message box shows and the dialog stays open.
                Potvrdi(novi);
            }
            catch (Exception ex) { MessageBox.Show("Konto se nije mogao dodati — moguće je da Konta tabela ima dodatne OBAVEZNE kolone koje ovaj INSERT ne popunjava (npr. naziv, klasa, tip):\n\n" + ex.Message, "AiObrada", MessageBoxButton.OK, MessageBoxImage.Error); }
        }
    }
}
