/*
 * Lets an operator create a new item row in Robe from one invoice line. The constructor fills in
 * the name, barcode and net purchase price. Once the window loads, it reads Asortimani and Tarife,
 * preselects the tariff whose PPP rate is closest to the invoice VAT rate, and calls Preracunaj to
 * propose a sale price from the VAT-inclusive purchase price and the applicable minimum margin.
 * Text edits afterwards only refresh the VAT price and the margin display. Snimi_Click checks the
 * name, price, margin and barcode, inserts the row under a new SIFROB and hands NovaSifra and
 * NoviNaziv back through DialogResult.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using Microsoft.Data.SqlClient;

namespace AiObrada;

/// <summary>
/// Dijalog za upis novog artikla sa fakture dobavljača.
/// - Naziv se predlaže iz samog retka fakture (uredljivo).
/// - Asortiman/tarifa iz baze, tarifa predložena po PDV stopi sa fakture.
/// - Cijena se predlaže kao NC sa PDV-om + minimalna marža asortimana —
///   operater je može prepisati; uvijek se ispisuje ostvarena marža, a snimanje
///   cijene ispod minimalne marže se odbija.
/// </summary>
public partial class NoviArtikalDialog : Window
{
    /// <summary>
    /// Set only after a successful insert; it stays null when the dialog is cancelled or saving
    /// fails.
    /// </summary>
    public int? NovaSifra { get; private set; }
    /// <summary>
    /// Holds the name exactly as stored: trimmed and cut to at most 50 characters.
    /// </summary>
    public string NoviNaziv { get; private set; } = "";

    private readonly decimal _ncBezPdvSaFakture;
    /// <summary>
    /// Optional; when present, its MarzaProcenat is the fallback margin for both the price proposal
    /// and the minimum-margin check.
    /// </summary>
    private readonly ParametriKnjizenja? _parametri;
    /// <summary>
    /// True while Preracunaj rewrites the text boxes, so Ulaz_Changed does not recompute the margin
    /// after every intermediate write.
    /// </summary>
    private bool _blokirajPreracun;

    public NoviArtikalDialog(
        string nazivSaFakture,
        string barkodSaFakture,
        decimal ncBezPdv,
        decimal pdvStopaSaFakture,
        ParametriKnjizenja? parametri = null)
    {
        InitializeComponent();
        _ncBezPdvSaFakture = ncBezPdv;
        _parametri = parametri;

        lblSaFakture.Text = $"Sa fakture: {nazivSaFakture}   •   nabavna {ncBezPdv:0.0000} KM bez PDV-a ({pdvStopaSaFakture:0.#}% PDV)";
        txtNaziv.Text = nazivSaFakture ?? "";
        txtBarkod.Text = barkodSaFakture ?? "";
        // Invariant culture with a dot separator matches the way Broj parses the box back.
        txtNcBezPdv.Text = ncBezPdv.ToString("0.0000", CultureInfo.InvariantCulture);

        // Loading waits for the window, then runs in a fixed order: assortments, then tariffs, and
        // only then Preracunaj, so the proposal sees both selections.
        Loaded += async (_, _) =>
        {
            await UcitajAsortimane();
            await UcitajTarife(pdvStopaSaFakture);
            Preracunaj();
            txtNaziv.Focus();
            txtNaziv.SelectAll();
        };
    }

    /// <summary>
    /// Reads every assortment ordered by name into cbAsortiman and selects the first one. A blank
    /// connection string leaves the list empty. A read error shows a message but keeps any rows
    /// read before it.
    /// </summary>
    private async Task UcitajAsortimane()
    {
        var lista = new List<RedAsortimana>();
        var cs = DbConnection.DobijConnString();
        if (!string.IsNullOrWhiteSpace(cs))
        {
            try
            {
                await using var conn = new SqlConnection(cs);
                await conn.OpenAsync();
                await using var cmd = new SqlCommand("SELECT SIFASORT, NAZIV, MINMARZ, MaxMARZ FROM Asortimani ORDER BY NAZIV", conn);
                await using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // A null NAZIV becomes an empty string and null margins become 0, which the
                    // rest of the dialog treats as no minimum margin.
                    lista.Add(new RedAsortimana
                    {
                        SifAsort = Convert.ToInt32(reader.GetValue(0)),
                        Naziv = reader.IsDBNull(1) ? "" : reader.GetString(1),
                        MinMarz = reader.IsDBNull(2) ? 0m : Convert.ToDecimal(reader.GetValue(2)),
                        MaxMarz = reader.IsDBNull(3) ? 0m : Convert.ToDecimal(reader.GetValue(3))
                    });
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Greška pri čitanju Asortimani tabele:\n\n{ex.Message}", "AiObrada",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        cbAsortiman.ItemsSource = lista;
        // With an empty list nothing is selected, and the proposal and margin check fall back to
        // the main-screen margin.
        if (lista.Count > 0) cbAsortiman.SelectedIndex = 0;
    }

    /// <summary>
    /// Loads tariffs the same way UcitajAsortimane loads assortments, then selects the tariff whose
    /// PPP rate is closest to the invoice VAT rate.
    /// </summary>
    private async Task UcitajTarife(decimal pdvStopaSaFakture)
    {
        var lista = new List<RedTarife>();
        var cs = DbConnection.DobijConnString();
        if (!string.IsNullOrWhiteSpace(cs))
        {
            try
            {
                await using var conn = new SqlConnection(cs);
                await conn.OpenAsync();
                await using var cmd = new SqlCommand("SELECT SIFTAR, TAR, OPIS, PPP FROM Tarife ORDER BY SIFTAR", conn);
                await using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    lista.Add(new RedTarife
                    {
                        SifTar = Convert.ToInt32(reader.GetValue(0)),
                        Tar = reader.IsDBNull(1) ? "" : reader.GetString(1),
                        Opis = reader.IsDBNull(2) ? "" : reader.GetString(2),
                        Ppp = reader.IsDBNull(3) ? 0m : Convert.ToDecimal(reader.GetValue(3))
                    });
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Greška pri čitanju Tarife tabele:\n\n{ex.Message}", "AiObrada",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        cbTarifa.ItemsSource = lista;

        // tarifa čija stopa (PPP) najbliže odgovara PDV stopi sa fakture
        RedTarife? pogodjena = null;
        // Starting at MaxValue lets the first tariff win the first comparison. The strict
        // less-than keeps the lowest SIFTAR on ties. For example, with an invoice rate of 17 and
        // tariffs at 0 and 17, the differences are 17 and 0, so the 17 tariff is picked.
        var najmanjaRazlika = decimal.MaxValue;
        foreach (var t in lista)
        {
            var razlika = Math.Abs(t.Ppp - pdvStopaSaFakture);
            if (razlika < najmanjaRazlika) { najmanjaRazlika = razlika; pogodjena = t; }
        }
        // With a non-empty list pogodjena is always set, so the fallback only applies to an empty
        // list, where it yields null and nothing is selected.
        cbTarifa.SelectedItem = pogodjena ?? (lista.Count > 0 ? lista[0] : null);
    }

    /// <summary>
    /// Both properties return null when nothing is selected in the combo box.
    /// </summary>
    private RedAsortimana? Asortiman => cbAsortiman.SelectedItem as RedAsortimana;
    private RedTarife? Tarifa => cbTarifa.SelectedItem as RedTarife;

    /// <summary>
    /// Parses typed numbers with a comma or dot read as the decimal point; null, blank or
    /// unparseable text gives 0, which callers treat as no value. For example, " 12,50 " becomes
    /// 12.50 and "1,234" becomes 1.234.
    /// </summary>
    private static decimal Broj(string? s)
    {
        s = (s ?? "").Trim().Replace(',', '.');
        return decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : 0m;
    }

    /// <summary>
    /// Changing the assortment or tariff recomputes the proposal, which replaces any sale price the
    /// operator has typed.
    /// </summary>
    private void Asortiman_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => Preracunaj();
    private void Tarifa_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => Preracunaj();
    /// <summary>
    /// Text edits never overwrite the sale price; they only refresh the VAT price and the margin
    /// display, and are skipped while Preracunaj is writing.
    /// </summary>
    private void Ulaz_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_blokirajPreracun) return;
        OsvjeziNcSaPdvIMarzu();
    }

    /// Predložena prodajna cijena: NC sa PDV-om + marža iz asortimana, pa glavnog ekrana (rezerva).
    private void Preracunaj()
    {
        // Blocks Ulaz_Changed while the boxes are rewritten; the margin display is refreshed once
        // at the end instead.
        _blokirajPreracun = true;
        // This must run first because the proposal reads the VAT price back from txtNcSaPdv.
        OsvjeziNcSaPdv();

        // Sources are tried in order: the assortment minimum margin, then the main-screen
        // MarzaProcenat. With neither, the sale price box is left untouched.
        if (Asortiman != null && Asortiman.MinMarz > 0)
        {
            var ncSaPdv = NcSaPdv();
            // NC with VAT 10.0000 and a 20% minimum gives 12.00, then rounds up to the next 0.05.
            var predlog = ncSaPdv * (1 + Asortiman.MinMarz / 100m);
            txtProdajnaCijena.Text = ZaokruziNa5Feninga(predlog).ToString("0.00", CultureInfo.InvariantCulture);
            lblPredlog.Text = $"Predloženo: NC sa PDV-om ({ncSaPdv:0.00} KM) + minimalna marža asortimana ({Asortiman!.MinMarz:0.#}%).";
        }
        else if (_parametri != null && _parametri.MarzaProcenat > 0)
        {
            var ncSaPdv = NcSaPdv();
            // For example, a VAT price of 8.5000 with a 15% main-screen margin gives 9.775, which
            // rounds up to 9.80.
            var predlog = ncSaPdv * (1 + (decimal)_parametri.MarzaProcenat / 100m);
            txtProdajnaCijena.Text = ZaokruziNa5Feninga(predlog).ToString("0.00", CultureInfo.InvariantCulture);
            lblPredlog.Text = $"Predloženo: NC sa PDV-om ({ncSaPdv:0.00} KM) + marža sa glavnog ekrana ({_parametri.MarzaProcenat:0.#}%) " +
                              $"— asortiman nema svoju minimalnu maržu.";
        }
        else
        {
            // nema nikakvog osnova za predlog — operater mora ručno ispuniti cijenu
            lblPredlog.Text = Asortiman == null
                ? "Odaberi asortiman za automatski prijedlog cijene."
                : "Ovaj asortiman nema definisanu minimalnu maržu — unesi cijenu ručno.";
        }

        _blokirajPreracun = false;
        OsvjeziPrikazMarze();
    }

    private void OsvjeziNcSaPdvIMarzu()
    {
        OsvjeziNcSaPdv();
        OsvjeziPrikazMarze();
    }

    /// <summary>
    /// Applies the selected tariff's PPP rate to the typed net price, using 0% when no tariff is
    /// selected. For example, 10.0000 at 17% gives 11.7000.
    /// </summary>
    private void OsvjeziNcSaPdv()
    {
        var stopa = Tarifa?.Ppp ?? 0m;
        var ncBezPdv = Broj(txtNcBezPdv.Text);
        txtNcSaPdv.Text = (ncBezPdv * (1 + stopa / 100m)).ToString("0.0000", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Reads the value back from the text box, so it carries the four-decimal rounding of the last
    /// OsvjeziNcSaPdv call.
    /// </summary>
    private decimal NcSaPdv() => Broj(txtNcSaPdv.Text);

    /// <summary>
    /// Shows the margin of the typed sale price over the VAT-inclusive purchase price. When that
    /// margin is below the applicable minimum, it also shows a warning with the lowest allowed
    /// price.
    /// </summary>
    private void OsvjeziPrikazMarze()
    {
        var ncSaPdv = NcSaPdv();
        var unesenaCijena = Broj(txtProdajnaCijena.Text);

        // Zero or unparseable values clear the display, which also keeps the division below from
        // dividing by zero.
        if (ncSaPdv <= 0 || unesenaCijena <= 0)
        {
            lblMarza.Text = "";
            lblUpozorenje.Visibility = Visibility.Collapsed;
            return;
        }

        // The margin is measured on cost: a VAT price of 10.00 and a sale price of 12.00 give (12
        // - 10) / 10 * 100 = 20%.
        var marza = (unesenaCijena - ncSaPdv) / ncSaPdv * 100m;
        var minMarz = PrimjenjivaMinMarza();

        lblMarza.Text = $"Marža: {marza:0.##}%" + (minMarz > 0 ? $"   (minimum: {minMarz:0.##}%)" : "");

        // With no minimum margin from either source, any positive price is shown in green.
        if (minMarz > 0 && marza < minMarz)
        {
            lblMarza.Foreground = Brushes.Firebrick;
            // The lowest allowed price is rounded up to 0.05 the same way the proposal is, so it
            // never falls below the exact minimum.
            var min5 = ZaokruziNa5Feninga(ncSaPdv * (1 + minMarz / 100m));
            lblUpozorenje.Text = $"⛔ Cijena {unesenaCijena:0.00} KM daje maržu {marza:0.##}% — ispod dozvoljenog " +
                                 $"minimuma ({minMarz:0.##}%). Cijena mora biti veća ili jednaka {min5:0.00} KM.";
            lblUpozorenje.Visibility = Visibility.Visible;
        }
        else
        {
            lblMarza.Foreground = Brushes.DarkGreen;
            lblUpozorenje.Visibility = Visibility.Collapsed;
        }
    }

    /// Min. marža iz odabranog asortimana, pa glavnog ekrana (rezerva); 0 ako ne postoji nigdje.
    private decimal PrimjenjivaMinMarza()
    {
        // Uses the same source order as Preracunaj, so the warning and the save check compare
        // against the margin the proposal was built from.
        if (Asortiman != null && Asortiman.MinMarz > 0) return Asortiman.MinMarz;
        if (_parametri != null && _parametri.MarzaProcenat > 0) return (decimal)_parametri.MarzaProcenat;
        return 0m;
    }

    /// <summary>
    /// Rounds up to a multiple of 0.05, so a price built from a minimum margin stays at or above
    /// it: 12.012 becomes 12.05 and 12.00 stays 12.00.
    /// </summary>
    private static decimal ZaokruziNa5Feninga(decimal cijena) =>
        Math.Ceiling(cijena / 0.05m) * 0.05m;

    /// <summary>
    /// Validates in order: name, positive price, minimum margin, connection, then barcode
    /// uniqueness. Each failure shows a message and leaves the dialog open; only a completed insert
    /// closes it.
    /// </summary>
    private async void Snimi_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(txtNaziv.Text))
        {
            MessageBox.Show("Naziv artikla je obavezan.", "AiObrada", MessageBoxButton.OK, MessageBoxImage.Warning);
            txtNaziv.Focus();
            return;
        }

        // This net price is what gets stored as NC; the margin check uses the VAT-inclusive price
        // from its own text box.
        var ncBezPdv = Broj(txtNcBezPdv.Text);
        var prodajnaCijena = Broj(txtProdajnaCijena.Text);
        if (prodajnaCijena <= 0)
        {
            MessageBox.Show("Prodajna cijena mora biti veća od nule.", "AiObrada", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var ncSaPdvZaMarzu = NcSaPdv();
        var minMarz = PrimjenjivaMinMarza();
        // Repeats the check from OsvjeziPrikazMarze, because there the price is only flagged while
        // here saving is refused. A zero VAT price skips the check.
        if (minMarz > 0 && ncSaPdvZaMarzu > 0)
        {
            var stvarnaMarza = (prodajnaCijena - ncSaPdvZaMarzu) / ncSaPdvZaMarzu * 100m;
            if (stvarnaMarza < minMarz)
            {
                var min5 = ZaokruziNa5Feninga(ncSaPdvZaMarzu * (1 + minMarz / 100m));
                MessageBox.Show($"Prodajna cijena {prodajnaCijena:0.00} KM daje maržu {stvarnaMarza:0.##}%, " +
                                $"što je ispod dozvoljenog minimuma ({minMarz:0.##}%).\n\n" +
                                $"Minimalna dozvoljena prodajna cijena je {min5:0.00} KM.\n\n" +
                                $"Ispravi cijenu prije snimanja.",
                    "Marža ispod minimuma", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtProdajnaCijena.Focus();
                return;
            }
        }

        var cs = DbConnection.DobijConnString();
        if (string.IsNullOrWhiteSpace(cs))
        {
            MessageBox.Show("Nema veze sa bazom.", "AiObrada", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // Saving stays off while the insert runs, so a second click cannot add the item twice.
        var dugme = (System.Windows.Controls.Button)sender;
        dugme.IsEnabled = false;
        try
        {
            await using var conn = new SqlConnection(cs);
            await conn.OpenAsync();

            // Barkod je unikatan identifikator: ako ga dobavljač dâ, koristi se;
            // u protivnom se SIFROB koristi kao barkod (interni kod artikla).
            var barkod = txtBarkod.Text.Trim();
            if (!string.IsNullOrWhiteSpace(barkod))
            {
                await using var cmdProvjeri = new SqlCommand("SELECT SIFROB FROM Robe WHERE BARKOD=@b", conn);
                cmdProvjeri.Parameters.AddWithValue("@b", barkod);
                var postojeca = await cmdProvjeri.ExecuteScalarAsync();
                // ExecuteScalarAsync returns null when no row matches, so any returned value means
                // the barcode is already taken.
                if (postojeca != null)
                {
                    MessageBox.Show($"Barkod {barkod} već koristi artikal šifra {postojeca}.\n\n" +
                                    $"Umjesto novog artikla, spoji red sa postojećim (pretraga po barkodu).",
                        "AiObrada", MessageBoxButton.OK, MessageBoxImage.Warning);
                    // Returning inside try still runs finally, which re-enables the button.
                    return;
                }
            }

            // The next code is MAX+1 and starts at 1 on an empty table. It is read and inserted in
            // one serializable transaction, so a save from another operator at the same moment
            // waits or fails instead of taking the same code.
            await using var trans = (SqlTransaction)await conn.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);
            await using var cmdMax = new SqlCommand("SELECT ISNULL(MAX(SIFROB), 0) + 1 FROM Robe", conn, trans);
            var novaSifra = Convert.ToInt32(await cmdMax.ExecuteScalarAsync());
            var efektivniBarkod = string.IsNullOrWhiteSpace(barkod) ? novaSifra.ToString() : barkod;
            // Names longer than 50 characters are cut to their first 50 after trimming, and this
            // shortened name is what NoviNaziv reports.
            var skraceniNaziv = txtNaziv.Text.Trim().Length > 50
                ? txtNaziv.Text.Trim()[..50]
                : txtNaziv.Text.Trim();

            // When nothing is selected, the assortment and tariff both default to code 1.
            var sifAsort = Asortiman?.SifAsort ?? 1;
            var sifTar = Tarifa?.SifTar ?? 1;

            // Only the code, barcode, name, assortment, NC and tariff come from the dialog; the
            // remaining columns get fixed values, such as unit KOM.
            await using var cmdIn = new SqlCommand(
                @"INSERT INTO Robe
                    (SIFROB, BARKOD, NAZIV, ASORTIMAN, NC, JMJ, MINKOL, NOVSIF, PAK,
                     PROIZVOD, TARID, ZAVTR, TIPTROSKA, TROSAKID, ZAUSTAVI,
                     TIPPROIZV, SIFPROIZV, FIXNAESENC, SYNC)
                    VALUES
                    (@sif, @bar, @naz, @asort, @nc, 'KOM', 0, 0, 1,
                     0, @tar, 0, 1, 2, 0,
                     'D', 1, 0, 0)", conn, trans);
            cmdIn.Parameters.AddWithValue("@sif", novaSifra);
            cmdIn.Parameters.AddWithValue("@bar", efektivniBarkod);
            cmdIn.Parameters.AddWithValue("@naz", skraceniNaziv);
            cmdIn.Parameters.AddWithValue("@asort", sifAsort);
            cmdIn.Parameters.AddWithValue("@nc", ncBezPdv);
            cmdIn.Parameters.AddWithValue("@tar", sifTar);

            await cmdIn.ExecuteNonQueryAsync();
            // Without this commit, disposing the transaction rolls it back and the new code is not
            // used.
            await trans.CommitAsync();

            NovaSifra = novaSifra;
            NoviNaziv = skraceniNaziv;
            // Setting DialogResult closes the window and makes ShowDialog return true.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Artikal se nije mogao snimiti:\n\n{ex.Message}", "AiObrada",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Runs on every path, including after a successful save.
            dugme.IsEnabled = true;
        }
    }
}
