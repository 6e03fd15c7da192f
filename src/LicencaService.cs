using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace AiObrada;

public static partial class LicencaService
{
    private const int DanaProbniRad = 30;
    private const int DanaUpozorenje = 7;
    private const int DanaMekoOgranicenje = 10;

    // Ograničenje po broju pokretanja bez ijednog uspješnog kontakta sa serverom (ne zavisi od datuma).
    private const int MaxPokretanjaBezKontakta = 30;
    // od ovog broja pokretanja bez kontakta prikazuje se upozorenje
    private const int UpozorenjePokretanjaBezKontakta = MaxPokretanjaBezKontakta - 5;

    // "server_url" u licenca_settings.json usmjerava čitanje i podršku na drugi server; licenca ostaje na LicencaUrl.
    internal static string ServerUrl => LicencaSettings.Get("server_url", LicencaUrl).TrimEnd('/');
    internal static string ApiKljuc => LicencaKljuc;
    private const string LicencaUrl = "https://licenca.example/licenca"; // put do licenca.php, bez zadnjeg "/"
    private const string LicencaKljuc = "YOUR_LICENCE_API_KEY"; // tajni ključ serverskog endpointa

    /// <summary>
    /// One client is shared by all checks. Send is synchronous, so the 15-second timeout bounds how
    /// long a check can hold the calling thread.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

    private const string RegPutanja = @"Software\Kt78990\Data";
    private const string RegDatumInstalacije = "a3";
    private const string RegNajkasnijiDatum = "b7";

    // Brojač pokretanja bez uspješnog kontakta sa serverom.
    private const string RegBrojPokretanja = "c2";

    // "1" = barem jednom je program uspješno uspostavio kontakt sa serverom.
    private const string RegIkadKontaktirano = "d1";

    /// <summary>Stabilan ID instalacije — prvih 16 hex karaktera SHA-256 od MachineGuid-a
    /// (ili, ako njega nema, diska i CPU-a). Ako su svi izvori prazni, vraća se prazan string.</summary>
    private static string IzracunajId()
    {
        // MachineGuid is preferred. Disk and CPU, joined with "|", are used only when it is blank.
        string izvor = HardverId();
        if (string.IsNullOrWhiteSpace(izvor))
            izvor = DiskId() + "|" + CpuId(); // rezervni izvor (disk + CPU)

        if (string.IsNullOrWhiteSpace(izvor))
            return ""; // nema dovoljno podataka za pouzdan id

        using var sha = SHA256.Create();
        // The "AiObrada|" prefix makes the id differ from a plain hash of the same source. The 16
        // hex characters are the first 8 bytes of the digest.
        byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes("AiObrada|" + izvor));
        return Convert.ToHexString(hash)[..16];
    }

    /// <summary>Usklađuje zapamćeni id instalacije sa SHA-256 formom. Stari 12-heksni id se pamti
    /// kao "instalacija_id_stari" da se kod sljedeće provjere pošalje serveru kao `stariId`.</summary>
    public static void OsvjeziInstalacijaId()
    {
        try
        {
            string noviId = IzracunajId();
            if (string.IsNullOrWhiteSpace(noviId)) return; // nema izvora — ne dira se ništa

            string trenutni = LicencaSettings.Get("instalacija_id", "");
            // Equal ids mean there is nothing to migrate, and this also avoids a file write on
            // every check.
            if (trenutni == noviId) return;

            // Prethodna vrijednost je bila u staroj formi (12 heksnih karaktera) — sačuvaj je za sljedeću provjeru licence.
            if (trenutni.Length == 12 && Regex.IsMatch(trenutni, "^[0-9A-F]{12}$")
                && string.IsNullOrWhiteSpace(LicencaSettings.Get("instalacija_id_stari", "")))
            {
                // Only an upper-case 12-hex value is kept, and only if no old id is already
                // pending, so a saved one stays until the server reports the transfer.
                LicencaSettings.Set("instalacija_id_stari", trenutni);
            }

            LicencaSettings.Set("instalacija_id", noviId);
        }
        catch { }
    }

    private static string RegGet(string ime)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegPutanja);
            return key?.GetValue(ime)?.ToString() ?? "";
        }
        catch { return ""; }
    }

    private static void RegSet(string ime, string vrijednost)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegPutanja);
            key?.SetValue(ime, vrijednost);
        }
        catch { }
    }

    /// <summary>Zove se pri svakom pokretanju — povećava brojač pokretanja bez kontakta sa serverom.</summary>
    public static void RegistrujPokretanje()
    {
        // A missing or unparsable value restarts the count at 1.
        if (int.TryParse(RegGet(RegBrojPokretanja), out int broj))
        {
            RegSet(RegBrojPokretanja, (broj + 1).ToString());
            return;
        }
        RegSet(RegBrojPokretanja, "1");
    }

    private static bool PredugoBezKontakta()
    {
        if (RegGet(RegIkadKontaktirano) == "1")
            return false;

        // The comparison is strictly greater, so with a limit of 30 the 31st counted launch is the
        // first one limited. Once contact is recorded the counter is ignored, since this flag is
        // only ever set to "1" here.
        return int.TryParse(RegGet(RegBrojPokretanja), out int broj) && broj > MaxPokretanjaBezKontakta;
    }

    /// <summary>Zona pred ograničenje — od UpozorenjePokretanjaBezKontakta do MaxPokretanjaBezKontakta
    /// samo poruka, još uvijek ne ograničava.</summary>
    private static bool UskoroBezKontakta()
    {
        if (RegGet(RegIkadKontaktirano) == "1")
            return false;
        // True for counts 26 to 30 (above the warning mark, not yet above the limit), so it never
        // overlaps PredugoBezKontakta.
        return int.TryParse(RegGet(RegBrojPokretanja), out int broj) && broj > UpozorenjePokretanjaBezKontakta && !(broj > MaxPokretanjaBezKontakta);
    }

    /// <summary>Koliko pokretanja ostaje do ograničenja (MaxPokretanjaBezKontakta), najmanje nula.</summary>
    private static int PreostaloPokretanjaBezKontakta()
    {
        // A missing or unparsable counter leaves broj at 0, giving the full 30. A count of 27
        // gives 3.
        int.TryParse(RegGet(RegBrojPokretanja), out int broj);
        return Math.Max(0, MaxPokretanjaBezKontakta - broj);
    }

    private static DateTime Danas()
    {
        // Zaštita od vraćanja sata unazad: čuva se najkasniji viđeni dan.
        DateTime sistem = DateTime.Today;
        // A missing or unparsable stored day counts as today. The stored value is written only
        // when the system day moves past it, so turning the clock back keeps returning the later
        // day.
        DateTime najkasniji = DateTime.TryParse(RegGet(RegNajkasnijiDatum), out var ng) ? ng.Date : sistem;
        DateTime efektivni = sistem > najkasniji ? sistem : najkasniji;
        if (efektivni != najkasniji) RegSet(RegNajkasnijiDatum, efektivni.ToString("yyyy-MM-dd"));
        return efektivni;
    }

    /// <summary>MachineGuid iz registra, ili prazan string.</summary>
    private static string HardverId()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid")?.ToString() ?? "";
        }
        catch { return ""; }
    }


    /// <summary>Tiho pita server za status licence — ne blokira start, ne baca izuzetke
    /// (bez interneta ostaje datumska provjera iz AktivnaDo).</summary>
    public static void PokusajProvjeru()
    {
        try
        {
            string url = LicencaUrl;
            string apiKey = LicencaKljuc;
            // Runs before the ids are read so the request carries the current hashed id and any
            // pending old one.
            OsvjeziInstalacijaId();
            string instId = LicencaSettings.Get("instalacija_id", "");
            string stariId = LicencaSettings.Get("instalacija_id_stari", "");
            // Without an address, a key or an id, no request is made and nothing stored changes.
            if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(instId)) return;

            string url2 = $"{url.TrimEnd('/')}/licenca.php"
                + $"?id={Uri.EscapeDataString(instId)}&app=AiObrada"
                + $"&apiKey={Uri.EscapeDataString(apiKey)}"
                + $"&firma={Uri.EscapeDataString(LicencaSettings.Get("firma_naziv", ""))}"
                + $"&mjesto={Uri.EscapeDataString(LicencaSettings.Get("firma_mjesto", ""))}"
                + $"&hw={Uri.EscapeDataString(HardverId())}"
                + $"&cpu={Uri.EscapeDataString(CpuId())}"
                + $"&disk={Uri.EscapeDataString(DiskId())}"
                + (string.IsNullOrWhiteSpace(stariId) ? "" : "&stariId=" + Uri.EscapeDataString(stariId));

            using var request = new HttpRequestMessage(HttpMethod.Get, url2);
            using HttpResponseMessage response = Http.Send(request);
            string json = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            // The body is read before the status check. A non-success answer changes nothing: the
            // no-contact counter keeps counting and stored dates stay as they are.
            if (!response.IsSuccessStatusCode) return;

            using var doc = JsonDocument.Parse(json);

            // Datum sa servera, ako ga je poslao; inače današnji datum.
            DateTime referentni = DateTime.Now.Date;
            // The server date is preferred so a wrong local clock does not skew the stored check
            // date or the date floors below.
            if (doc.RootElement.TryGetProperty("serverDatum", out var sd)
                && sd.ValueKind == JsonValueKind.String
                && DateTime.TryParse(sd.GetString(), out var parsiraoSd))
            {
                referentni = parsiraoSd.Date;
            }
            LicencaSettings.Set("licenca_zadnja_provjera", referentni.ToString("yyyy-MM-dd"));

            // Uspjeh kontakta — bilježi se kontakt i briše brojač pokretanja bez kontakta.
            RegSet(RegIkadKontaktirano, "1");
            // Reached only after a success status and parsable JSON, so only a real answer clears
            // the counter.
            RegSet(RegBrojPokretanja, "0");

            // Najkasniji datum = max(referentni, sadašnji najkasniji)
            DateTime sezona = DateTime.TryParse(RegGet(RegNajkasnijiDatum), out var ng) ? ng.Date : referentni;
            // Only raises the stored latest day and never lowers it.
            DateTime novaSezona = referentni > sezona ? referentni : sezona;
            RegSet(RegNajkasnijiDatum, novaSezona.ToString("yyyy-MM-dd"));

            // Datum instalacije u budućnosti se spušta na referentni datum.
            DateTime di = DateTime.TryParse(RegGet(RegDatumInstalacije), out var ddi) ? ddi.Date : referentni;
            // A missing install date is not written here. DatumInstalacije creates it on first
            // use.
            if (di > referentni) RegSet(RegDatumInstalacije, referentni.ToString("yyyy-MM-dd"));

            // Dates are stored as yyyy-MM-dd. A missing or unparsable field keeps the previously
            // stored value.
            if (doc.RootElement.TryGetProperty("aktivnaDo", out var ad)
                && ad.ValueKind == JsonValueKind.String
                && DateTime.TryParse(ad.GetString(), out var parsiraoAktivnaDo))
            {
                LicencaSettings.Set("licenca_aktivna_do", parsiraoAktivnaDo.ToString("yyyy-MM-dd"));
            }

            if (doc.RootElement.TryGetProperty("probniDo", out var pd)
                && pd.ValueKind == JsonValueKind.String
                && DateTime.TryParse(pd.GetString(), out var parsiraoProbniDo))
            {
                LicencaSettings.Set("licenca_probni_do", parsiraoProbniDo.ToString("yyyy-MM-dd"));
            }

            // Licenca je prenesena na novi id — stari id se više ne šalje.
            if (doc.RootElement.TryGetProperty("preneseno", out var pn) && pn.ValueKind == JsonValueKind.True)
                LicencaSettings.Set("instalacija_id_stari", "");

            // Server dojavljuje da je račun blokiran.
            bool blokirano = doc.RootElement.TryGetProperty("blokirano", out var bl) && bl.ValueKind == JsonValueKind.True;
            // Written on every successful answer, so an answer without the field lifts an earlier
            // block.
            LicencaSettings.Set("licenca_blokirano", blokirano ? "1" : "0");
        }
        catch { }
    }

    /// <summary>Da li je server dojavio datum aktivne pretplate.</summary>
    public static bool JeAktivirano
    {
        get
        {
            string str = LicencaSettings.Get("licenca_aktivna_do", "");
            return DateTime.TryParse(str, out _);
        }
    }

    /// <summary>Da li je račun blokiran sa servera.</summary>
    public static bool JeRucnoBlokirano => LicencaSettings.Get("licenca_blokirano", "") == "1";

    private static DateTime DatumInstalacije()
    {
        if (DateTime.TryParse(RegGet(RegDatumInstalacije), out DateTime sacuvan))
            return sacuvan.Date;

        // Prva registracija — probni period ide od danas.
        DateTime danas = DateTime.Today;
        // The first call fixes the install date to the system day (not Danas). Later calls return
        // the stored one.
        RegSet(RegDatumInstalacije, danas.ToString("yyyy-MM-dd"));
        return danas;
    }

    /// <summary>Datum do kojeg važi trenutni režim (probni ili uplaćeni).</summary>
    public static DateTime AktivnaDo()
    {
        // Precedence is the paid end date, then the server trial date, then the local install date
        // plus 30 days.
        if (DateTime.TryParse(LicencaSettings.Get("licenca_aktivna_do", ""), out DateTime aktivna))
            return aktivna;

        if (DateTime.TryParse(LicencaSettings.Get("licenca_probni_do", ""), out DateTime probni))
            return probni;

        return DatumInstalacije().AddDays(DanaProbniRad);
    }

    public static StatusLicence Status()
    {
        // Order matters. A server block overrides everything, and the launch counter is checked
        // before any date, so an install that never reaches the server is limited even with a
        // valid end date.
        if (JeRucnoBlokirano) return StatusLicence.IsteklaTvrdo;

        if (PredugoBezKontakta()) return StatusLicence.IsteklaMeko; // ograničenje pokretanjem, ne zavisi od datuma

        if (UskoroBezKontakta()) return StatusLicence.UskoroIstice; // zona pred ograničenje — ne ograničava, samo upozorava

        // Days between the stored end date and the clock-protected today. A negative value means
        // days past expiry.
        int preostali = (AktivnaDo().Date - Danas()).Days;

        // With DanaUpozorenje 7 and DanaMekoOgranicenje 10: 7 or more days left is Ok, 0 to 6 is
        // UskoroIstice, 1 to 10 days past is IsteklaMeko, and 11 or more past is IsteklaTvrdo.
        if (preostali >= DanaUpozorenje)
            return StatusLicence.Ok;
        if (preostali >= 0)
            return StatusLicence.UskoroIstice;
        return -preostali <= DanaMekoOgranicenje ? StatusLicence.IsteklaMeko : StatusLicence.IsteklaTvrdo;
    }

    public static string Poruka()
    {
        if (JeRucnoBlokirano)
            return "⛔ Pristup je privremeno onemogućen. Molimo kontaktirajte OBROTIA.";

        if (PredugoBezKontakta())
            return "⚠ Program se predugo nije javio na internet radi provjere pretplate — dodatne funkcije su privremeno ograničene. Poveži internet bar na kratko da se provjera obavi.";

        if (UskoroBezKontakta())
            return $"ℹ Program se nije javio na internet već duže vrijeme (još {PreostaloPokretanjaBezKontakta()} pokretanja prije ograničenja). Poveži internet bar na kratko da se izbjegne ograničenje.";

        DateTime aktivna = AktivnaDo();
        int preostali = (aktivna.Date - Danas()).Days;
        // Trial wording applies whenever no paid end date is stored, even if the server sent a
        // trial date.
        bool probni = !JeAktivirano;

        // Status() is evaluated again here. A paid licence in the Ok state matches no arm and
        // yields the empty string.
        return Status() switch
        {
            StatusLicence.Ok when probni => $"ℹ Probni rad — preostalo {preostali} dana (do {aktivna:dd.MM.yyyy.}).",
            StatusLicence.UskoroIstice when probni => $"⚠ Probni rad ističe za {preostali} dana ({aktivna:dd.MM.yyyy.}). Za nastavak rada kontaktirajte OBROTIA radi aktivacije.",
            StatusLicence.UskoroIstice => $"⚠ Pretplata ističe {aktivna:dd.MM.yyyy.} (za {preostali} dana). Molimo obnovite na vrijeme.",
            StatusLicence.IsteklaMeko when probni => $"⚠ Probni rad je istekao {aktivna:dd.MM.yyyy.} — dodatne funkcije su privremeno ograničene dok se ne aktivira pretplata.",
            StatusLicence.IsteklaMeko => $"⚠ Pretplata je istekla {aktivna:dd.MM.yyyy.} — dodatne funkcije su privremeno ograničene dok se ne obnovi.",
            StatusLicence.IsteklaTvrdo when probni => $"⛔ Probni rad je istekao {aktivna:dd.MM.yyyy.} — molimo kontaktirajte OBROTIA radi aktivacije.",
            StatusLicence.IsteklaTvrdo => $"⛔ Pretplata je istekla {aktivna:dd.MM.yyyy.} — molimo kontaktirajte OBROTIA radi obnove.",
            _ => "",
        };
    }
}
