/*
 * Carries the result of a cost review: a success flag and message, a supplier part and a list of
 * cost rows for display. Each row notifies bound views only when Konto or KontoAutomatski is set.
 * Setting Opis or Iznos raises no event, so a bound view keeps showing the old value.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace AiObrada
{
    /// <summary>
    /// Jedan red za prikaz u pregledu troska.
    /// </summary>
    public class StavkaTroska : INotifyPropertyChanged
    {
        public string  Opis     { get; set; } = "";
        public decimal Iznos    { get; set; }
        private string _konto = "";
        private bool   _kontoAutomatski;

        public string Konto
        {
            get => _konto;
            // Notifies on every set, even when the new value equals the old one.
            set { _konto = value; Obavijesti(nameof(Konto)); }
        }
        public bool KontoAutomatski
        {
            get => _kontoAutomatski;
            set { _kontoAutomatski = value; Obavijesti(nameof(KontoAutomatski)); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void Obavijesti(string ime) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(ime));
    }

    public class PregledTroska
    {
        public bool   Uspjesno { get; set; }
        public string Poruka   { get; set; } = "";

        public PregledDobavljaca Dobavljac  { get; set; } = new();
        public List<StavkaTroska> Stavke    { get; set; } = new();
    }
}
