/*
 * Explains the expiry using LicencaService's activation state and end date. It opens links from
 * the window in the default handler and lets the user run the license check again. A recheck
 * unlocks whenever the resulting status is anything other than IsteklaTvrdo, closing with a true
 * result. The close button returns false.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;

namespace AiObrada;

/// <summary>
/// Shown when the subscription or trial period has expired and the program is locked.
/// </summary>
public partial class LicencaIstekloWindow : Window
{
    /// <summary>
    /// Becomes true only after a recheck whose status is not IsteklaTvrdo, together with a true
    /// dialog result.
    /// </summary>
    public bool Otkljucano { get; private set; }

    public LicencaIstekloWindow()
    {
        InitializeComponent();
        OsvjeziOpis();
    }

    private void OsvjeziOpis()
    {
        var aktivnaDo = LicencaService.AktivnaDo();
        // The wording depends on JeAktivirano: an activated copy reports an expired subscription,
        // otherwise an expired trial, with the date shown as day.month.year followed by a dot.
        OpisText.Text = LicencaService.JeAktivirano
            ? $"Pretplata je istekla {aktivnaDo:dd.MM.yyyy.} godine. Program je privremeno zaključan dok se pretplata ne obnovi."
            : $"Probni rad je istekao {aktivnaDo:dd.MM.yyyy.} godine. Program je privremeno zaključan dok se ne aktivira pretplata.";
    }

    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // UseShellExecute lets the system open the address with its default handler rather than
        // treating it as a program path.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }

    private void BtnProvjeri_Click(object sender, RoutedEventArgs e)
    {
        LicencaService.PokusajProvjeru();
        // The text is refreshed before the status test so that, if still locked, the window shows
        // the end date from the latest check.
        OsvjeziOpis();
        if (LicencaService.Status() != StatusLicence.IsteklaTvrdo)
        {
            MessageBox.Show("Pretplata je aktivna — program se sada nastavlja pokretati.",
                "AiObrada", MessageBoxButton.OK, MessageBoxImage.Information);
            Otkljucano = true;
            DialogResult = true;
            Close();
        }
        else
        {
            MessageBox.Show("Pretplata je i dalje istekla. Ako smatrate da je ovo greška, kontaktirajte podršku.",
                "AiObrada", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void BtnZatvori_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
