/*
 * Window for this installation's support tickets, driven entirely through PodrskaClient. The list
 * loads once the window is shown; choosing a ticket loads its messages, and sending a ticket or
 * reply reloads the list. Server failures go to lblStatus with a ✖ prefix, while missing input
 * raises a message box.
 */
using System.Windows;
using System.Windows.Controls;

namespace AiObrada;

/// <summary>
/// Tiketi podrške ove instalacije: lista, poruke odabranog tiketa, novi tiket i odgovor.
/// </summary>
public partial class PodrskaWindow : Window
{
    // Naziv ekrana sa kojeg je prozor otvoren; ide uz novi tiket.
    private readonly string _ekran;

    public PodrskaWindow(string ekran, Window? vlasnik = null)
    {
        InitializeComponent();
        _ekran = ekran;
        Owner = vlasnik;
        // Loading waits for Loaded so the first request runs once the window is shown.
        Loaded += async (_, _) => await UcitajTikete();
    }

    /// <summary>
    /// odaberi reselects the ticket with that id after the reload, which fires SelectionChanged and
    /// loads its messages; null, or an id no longer in the list, leaves nothing selected.
    /// </summary>
    private async Task UcitajTikete(long? odaberi = null)
    {
        var rez = await PodrskaClient.Tiketi();
        lblStatus.Text = rez.Uspjesno ? $"Tiketa: {rez.Tiketi.Count}" : "✖ " + rez.Poruka;
        // On failure the previous list stays on screen.
        if (!rez.Uspjesno) return;
        lstTiketi.ItemsSource = rez.Tiketi;
        lstTiketi.SelectedItem = rez.Tiketi.FirstOrDefault(t => t.Id == odaberi);
    }

    /// <summary>
    /// Refresh passes the current ticket's id so it stays selected after the reload.
    /// </summary>
    private async void BtnOsvjezi_Click(object sender, RoutedEventArgs e) =>
        await UcitajTikete((lstTiketi.SelectedItem as Tiket)?.Id);

    private async void LstTiketi_SelectionChanged(object sender, SelectionChangedEventArgs e) => await UcitajPoruke();

    private async Task UcitajPoruke()
    {
        // Cleared first, so no selection or a failed load leaves the pane empty instead of showing
        // the previous ticket's messages.
        lstPoruke.ItemsSource = null;
        if (lstTiketi.SelectedItem is not Tiket tiket) return;
        var rez = await PodrskaClient.Poruke(tiket.Id);
        if (!rez.Uspjesno) { lblStatus.Text = "✖ " + rez.Poruka; return; }
        lstPoruke.ItemsSource = rez.Poruke;
    }

    private async void BtnNoviTiket_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(txtNaslov.Text) || string.IsNullOrWhiteSpace(txtTekstTiketa.Text))
        {
            MessageBox.Show("Upiši naslov i opis problema.", "AiObrada", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var rez = await PodrskaClient.NoviTiket(txtNaslov.Text.Trim(), txtTekstTiketa.Text.Trim(), _ekran);
        if (!rez.Uspjesno) { lblStatus.Text = "✖ " + rez.Poruka; return; }
        // The inputs are cleared only after the server accepted the ticket, so a failed send keeps
        // the typed text.
        txtNaslov.Text = txtTekstTiketa.Text = "";
        await UcitajTikete();
        // Set after the reload because UcitajTikete overwrites lblStatus with the ticket count.
        lblStatus.Text = "Tiket je poslan.";
    }

    private async void BtnOdgovor_Click(object sender, RoutedEventArgs e)
    {
        // A reply needs both a selected ticket and non-blank text; either one missing shows the
        // same hint.
        if (lstTiketi.SelectedItem is not Tiket tiket || string.IsNullOrWhiteSpace(txtOdgovor.Text))
        {
            MessageBox.Show("Odaberi tiket i upiši odgovor.", "AiObrada", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var rez = await PodrskaClient.Odgovori(tiket.Id, txtOdgovor.Text.Trim());
        if (!rez.Uspjesno) { lblStatus.Text = "✖ " + rez.Poruka; return; }
        txtOdgovor.Text = "";
        // Reloading with the same id keeps the ticket selected and fetches its messages again, now
        // including this reply.
        await UcitajTikete(tiket.Id);
        lblStatus.Text = "Odgovor je poslan.";
    }
}
