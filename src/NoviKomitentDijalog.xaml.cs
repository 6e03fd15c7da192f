/*
 * Collects a required name, prefilled from pocetniNaziv, plus optional Jib and Pdv values. On save
 * it exposes the trimmed text through the properties and returns DialogResult true.
 */
using System.Windows;

namespace AiObrada;

public partial class NoviKomitentDijalog : Window
{
    public string Naziv { get; private set; } = "";
    public string Jib { get; private set; } = "";
    public string Pdv { get; private set; } = "";

    public NoviKomitentDijalog(string pocetniNaziv = "")
    {
        InitializeComponent();
        txtNaziv.Text = pocetniNaziv;
        Loaded += (_, _) => { txtNaziv.Focus(); txtNaziv.SelectAll(); };
    }

    private void Snimi_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(txtNaziv.Text))
        {
            MessageBox.Show("Naziv je obavezan.", "AiObrada", MessageBoxButton.OK, MessageBoxImage.Warning);
            txtNaziv.Focus();
            return;
        }
        Naziv = txtNaziv.Text.Trim();
        // Jib and Pdv are not checked and may be empty; only the name is required.
        Jib = txtJib.Text.Trim();
        Pdv = txtPdv.Text.Trim();
        DialogResult = true;
        Close();
    }
}
