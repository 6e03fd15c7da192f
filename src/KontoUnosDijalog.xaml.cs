/*
 * Collects one new mapping of keyword, account and description, with keyword and description
 * prefilled from the constructor arguments. Saving needs a non-blank account and description,
 * while the keyword may be empty. Values are trimmed and copied into the properties only on
 * success, so callers read them after ShowDialog returns true.
 */
using System.Windows;
using System.Windows.Threading;

namespace AiObrada;

public partial class KontoUnosDijalog : Window
{
    public string KljucnaRijec { get; private set; } = "";
    public string Konto { get; private set; } = "";
    public string Opis { get; private set; } = "";

    public KontoUnosDijalog(string pocetnaKljucnaRijec = "", string pocetniOpis = "")
    {
        InitializeComponent();
        txtKljucnaRijec.Text = pocetnaKljucnaRijec;
        txtOpis.Text = pocetniOpis;
        // Focus and select-all run on Loaded so the prefilled keyword is highlighted and typing
        // replaces it.
        Loaded += (_, _) => { txtKljucnaRijec.Focus(); txtKljucnaRijec.SelectAll(); };
    }

    private void Snimi_Click(object sender, RoutedEventArgs e)
    {
        // Account is checked before description, so with both blank only the account warning
        // appears and focus moves there.
        if (string.IsNullOrWhiteSpace(txtKonto.Text))
        {
            MessageBox.Show("Broj konta je obavezan.", "AiObrada", MessageBoxButton.OK, MessageBoxImage.Warning);
            txtKonto.Focus(); return;
        }
        if (string.IsNullOrWhiteSpace(txtOpis.Text))
        {
            MessageBox.Show("Opis je obavezan.", "AiObrada", MessageBoxButton.OK, MessageBoxImage.Warning);
            txtOpis.Focus(); return;
        }
        KljucnaRijec = txtKljucnaRijec.Text.Trim();
        Konto        = txtKonto.Text.Trim();
        Opis         = txtOpis.Text.Trim();
        DialogResult = true;
        Close();
    }
}
