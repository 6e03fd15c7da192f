/*
 * Runs the main screen: on load it checks the licence, stops the application on a hard expiry
 * unless an unlock dialog succeeds, fills the settings fields from stored values and starts the
 * server for the mobile app. The licence network check runs on a background thread and hands its
 * result back through the Dispatcher. Each button opens a modal review window for a calculation, a
 * cost or a bank statement, and then writes the outcome to a status text. The save handler writes
 * the same setting keys that the load handler reads, so the two must stay in step.
 */
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace AiObrada;

/// <summary>
/// Glavni ekran: bira se vrsta dokumenta (Kalkulacija / Trošak) i računa.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Stays null until the load handler creates the server, so the Closed handler uses a
    /// null-conditional call in case the window closes first.
    /// </summary>
    private MobilniApiServer? _mobilniServer;

    public MainWindow()
    {
        InitializeComponent();
        Loaded += MainWindow_Loaded;
        Closed += delegate { _mobilniServer?.Zaustavi(); };
    }

    private void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        LicencaService.RegistrujPokretanje();

        LicencaService.OsvjeziInstalacijaId();
        var st = LicencaService.Status();
        if (st == StatusLicence.IsteklaTvrdo)
        {
            var okno = new LicencaIstekloWindow();
            var rez = okno.ShowDialog();
            // ShowDialog returns a nullable bool: a closed or cancelled dialog, or one that never
            // set Otkljucano, shuts the app down, and the return stops the rest of this handler
            // from running.
            if (rez != true || !okno.Otkljucano)
            {
                Application.Current.Shutdown();
                return;
            }
            // The status is read again so the text below reflects the licence after the unlock.
            st = LicencaService.Status();
        }
        // Only soft expiry and near expiry show the licence message; every other status shows
        // "Licenca OK.".
        lblStatus.Text = (st == StatusLicence.IsteklaMeko || st == StatusLicence.UskoroIstice)
            ? LicencaService.Poruka()
            : "Licenca OK.";
        txtIdInstalacije.Text = LicencaSettings.Get("instalacija_id", "");
        // The saved program picks the registry branch before the first database check below.
        cmbProgram.SelectedIndex = DbConnection.OdabraniProgram = LicencaSettings.Get("program", "0") == "1" ? 1 : 0;

        lblFirma.Text = "";

        txtMobilniTipObjekta.Text = LicencaSettings.Get("mobilni_tip_objekta", "M");
        txtMobilnaSifraObjekta.Text = LicencaSettings.Get("mobilni_sifra_objekta", "1");
        txtMobilnaMarza.Text = LicencaSettings.Get("mobilna_marza", "20");
        chkMobilnaPdv.IsChecked = LicencaSettings.Get("mobilna_pdv", "1") == "1";
        chkMobilnaCijena.IsChecked = LicencaSettings.Get("mobilna_koristi_cijenu", "1") == "1";

        // Mrežne provjere su sporije od lokalnog upita — ne blokiraj prozor.
        Task.Run(() =>
        {
            LicencaService.PokusajProvjeru();
            // The text box belongs to the UI thread, so the value is read again after the check
            // and set through Invoke.
            Dispatcher.Invoke(() => txtIdInstalacije.Text = LicencaSettings.Get("instalacija_id", ""));
        });

        // This appends to the licence text set above and only tests that the connection string is
        // not blank.
        lblStatus.Text += "  |  Baza spojena: "
            + (string.IsNullOrWhiteSpace(DbConnection.DobijConnString()) ? "NE" : "DA");

        PokreniMobilniServer();
    }

    private void PokreniMobilniServer()
    {
        // Logging goes through the Dispatcher so the server can report from any thread; the three
        // delegates pass incoming documents and statements to MobilniObradaService.
        _mobilniServer = new MobilniApiServer(
            log => Dispatcher.Invoke(() => lblStatusMobilni.Text = log.TrimEnd()),
            MobilniObradaService.ObradiDokument,
            MobilniObradaService.AnalizirajIzvod,
            MobilniObradaService.KnjiziIzvod);

        // The same port that MrezaService gives the phone; a missing or invalid one falls back to 8080.
        int port = MrezaService.Port();
        _mobilniServer.Pokreni(port);

        var adrese = MrezaService.LokalneAdrese();
        // With two addresses A and B on port 8080, the label reads "U mobilnoj app upiši: A  ili
        // B   Port: 8080".
        lblMobilnaAdresa.Text = adrese.Count > 0
            ? "U mobilnoj app upiši: " + string.Join("  ili  ", adrese.Select(a => a.Ip)) + $"   Port: {port}"
            : "Nema lokalne mrežne adrese — provjeri WiFi/LAN konekciju.";
    }

    private void CmbVrstaDokumenta_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Fires while InitializeComponent runs, before the panels exist.
        if (panelKalkulacija == null || panelTrosak == null) return;
        // Index 1 is a cost and shows its panel; any other index shows the calculation panel.
        bool trosak = cmbVrstaDokumenta.SelectedIndex == 1;
        panelKalkulacija.Visibility = trosak ? Visibility.Collapsed : Visibility.Visible;
        panelTrosak.Visibility = trosak ? Visibility.Visible : Visibility.Collapsed;
    }

    private void BtnObradiRacun_Click(object sender, RoutedEventArgs e)
    {
        if (cmbVrstaDokumenta.SelectedIndex == 1)
        {
            // The cost window does its own posting, and only its Potvrdjeno flag is read
            // afterwards.
            var t = new TroskovPregledWindow { Owner = this };
            t.ShowDialog();
            txtRacunRezultat.Text = t.Potvrdjeno ? "Trošak proknjižen." : "Knjiženje troška otkazano ili nije završeno.";
            return;
        }

        // Numbers fall back as the phone's stored settings do; an unparsable document number stays
        // 0, which the posting rejects.
        var parametri = new ParametriKnjizenja
        {
            TipObjekta = txtTipObjekta.Text.Trim(),
            SifraObjekta = int.TryParse(txtSifraObjekta.Text.Trim(), out int so) ? so : 1,
            DodajNaPostojeci = chkDodajNaPostojeci.IsChecked == true,
            ImaPdvCheckbox = chkImaPdv.IsChecked == true,
            KoristiPostojecuCijenu = chkKoristiPostojecuCijenu.IsChecked == true,
            MarzaProcenat = double.TryParse(txtMarzaProcenat.Text.Trim(), NumberStyles.Any,
                CultureInfo.InvariantCulture, out double m) ? m : 20,
            BrojDokumenta = int.TryParse(txtBrojDokumenta.Text.Trim(), out int bd) ? bd : 0,
        };
        var w = new KalkulacijaPregledWindow(parametri) { Owner = this };
        w.ShowDialog();
        // Rezultat is read only when the posting was confirmed; each item line looks like "Name: 3
        // × 12.50", with the purchase price shown to two decimals.
        txtRacunRezultat.Text = w.Potvrdjeno
            ? $"Kalkulacija proknjižena. Dobavljač: {w.Rezultat.Dobavljac.Naziv}, faktura {w.Rezultat.Dobavljac.BrojRacuna}, "
              + $"stavki: {w.Rezultat.Stavke.Count}\n"
              + string.Join("\n", w.Rezultat.Stavke.Select(s => $"{s.Naziv}: {s.Kolicina} × {s.Nc:0.00}"))
            : "Knjiženje kalkulacije otkazano ili nije završeno.";
    }

    private void BtnObradiIzvod_Click(object sender, RoutedEventArgs e)
    {
        var w = new IzvodPregledWindow { Owner = this };
        w.ShowDialog();
        // This overwrites the licence and database text that the load handler put in lblStatus.
        lblStatus.Text = w.Potvrdjeno ? "Izvod proknjižen." : "Knjiženje izvoda otkazano ili nije završeno.";
    }

    private void BtnPodrska_Click(object sender, RoutedEventArgs e)
    {
        new PodrskaWindow("Glavni ekran", this) { Owner = this }.ShowDialog();
    }

    private void BtnSnimiPostavke_Click(object sender, RoutedEventArgs e)
    {
        // The program is applied before saving so that the database check below uses the newly
        // chosen branch.
        DbConnection.OdabraniProgram = cmbProgram.SelectedIndex;
        LicencaSettings.Set("program", DbConnection.OdabraniProgram.ToString());
        LicencaSettings.Set("mobilni_tip_objekta", txtMobilniTipObjekta.Text.Trim());
        LicencaSettings.Set("mobilni_sifra_objekta", txtMobilnaSifraObjekta.Text.Trim());
        LicencaSettings.Set("mobilna_marza", txtMobilnaMarza.Text.Trim());
        // Checkboxes are stored as "1" or "0", which matches the == "1" tests in the load handler.
        LicencaSettings.Set("mobilna_pdv", chkMobilnaPdv.IsChecked == true ? "1" : "0");
        LicencaSettings.Set("mobilna_koristi_cijenu", chkMobilnaCijena.IsChecked == true ? "1" : "0");
        lblPostavkeStatus.Text = "Postavke sačuvane. Baza spojena: "
            + (string.IsNullOrWhiteSpace(DbConnection.DobijConnString()) ? "NE" : "DA");
    }
}
