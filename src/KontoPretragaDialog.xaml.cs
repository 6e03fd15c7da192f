/*
 * Lets the user pick an account from a list of account mappings, or add a new mapping and pick it
 * at once. The list is loaded once from TroskovKnjizenjeService after the window loads, and every
 * search-box change filters that in-memory copy again. Double-click, the select button and a
 * successful addition all go through Potvrdi, which stores the chosen account in OdabraniKonto and
 * closes the window with a true result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace AiObrada;

public partial class KontoPretragaDialog : Window
{
    public string OdabraniKonto { get; private set; } = "";
    private List<StavkaKontaMapiranja> _sva = new();

    public KontoPretragaDialog()
    {
        InitializeComponent();
        // Loading waits for Loaded, so until it finishes _sva is still the empty starting list and
        // filtering shows nothing.
        Loaded += async (_, _) => await Ucitaj();
    }

    private async Task Ucitaj()
    {
        _sva = await TroskovKnjizenjeService.UcitajKontaMapiranja();
        Filtriraj();
    }

    private void TxtPretraga_TextChanged(object sender, TextChangedEventArgs e) => Filtriraj();

    private void Filtriraj()
    {
        // The term is trimmed and lowercased once, so " PDV " matches "pdv" anywhere in an
        // account, description or keyword, and an empty term shows the whole list.
        var pojam = (txtPretraga.Text ?? "").Trim().ToLowerInvariant();
        dgKonta.ItemsSource = string.IsNullOrEmpty(pojam)
            ? _sva
            : _sva.Where(k => (k.Konto ?? "").ToLowerInvariant().Contains(pojam)
                           || (k.Opis ?? "").ToLowerInvariant().Contains(pojam)
                           || (k.KljucnaRijec ?? "").ToLowerInvariant().Contains(pojam)).ToList();
    }

    private void DgKonta_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (dgKonta.SelectedItem is StavkaKontaMapiranja s) Potvrdi(s.Konto);
    }

    private void BtnOdaberi_Click(object sender, RoutedEventArgs e)
    {
        if (dgKonta.SelectedItem is StavkaKontaMapiranja s) Potvrdi(s.Konto);
        else MessageBox.Show("Odaberi konto iz liste.", "AiObrada", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void Potvrdi(string konto)
    {
        OdabraniKonto = konto;
        DialogResult = true;
        Close();
    }

    private async void BtnDodajNovi_Click(object sender, RoutedEventArgs e)
    {
        // The new-entry dialog starts with the current search text as its keyword, so a search
        // that found nothing becomes the start of the new mapping.
        var dlg = new KontoUnosDijalog(txtPretraga.Text.Trim()) { Owner = this };
        // Cancelling the entry leaves this dialog open with the same list.
        if (dlg.ShowDialog() != true) return;
        var ok = await TroskovKnjizenjeService.DodajKontoMapiranje(dlg.KljucnaRijec, dlg.Konto, dlg.Opis);
        // If saving fails, nothing is selected and the user stays in the search dialog.
        if (!ok) { MessageBox.Show("Greška pri dodavanju konta — provjeri vezu sa bazom.", "AiObrada", MessageBoxButton.OK, MessageBoxImage.Error); return; }
        Potvrdi(dlg.Konto);
    }
}
