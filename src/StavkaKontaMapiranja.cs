namespace AiObrada
{
    /// <summary>
    /// Jedan red mapiranja kljucne rijeci na konto.
    /// </summary>
    public class StavkaKontaMapiranja
    {
        public int    Id            { get; set; }
        /// <summary>
        /// Key word matched to pick the account, for example "kamata".
        /// </summary>
        public string KljucnaRijec  { get; set; } = "";   // npr. "kamata", "usluga", "struja"
        public string Konto         { get; set; } = "";   // npr. "4010"
        public string Opis          { get; set; } = "";

        /// <summary>
        /// Shown in lists as account and description, for example "4010 — ...".
        /// </summary>
        public override string ToString() => $"{Konto} — {Opis}";
    }
}
