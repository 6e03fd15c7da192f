/*
 * Sends one to MaxStrana scanned pages of an invoice, an expense document or a bank statement to
 * the server's ai.php endpoint, and turns the JSON reply into plain result objects. Each public
 * Procitaj method passes its paths and a document kind to PosaljiSlike. PosaljiSlike checks the
 * files and settings, posts a multipart form, and returns either the raw reply text or an error
 * message. On error the caller gets a result with Uspjeh false and that message. Otherwise the
 * matching Parsiraj method reads fields through the shared Tekst, Cijeli, Broj and Datum helpers,
 * which turn missing or mistyped values into defaults instead of throwing. Every request goes
 * through one static HttpClient that does not follow redirects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace AiObrada;

// Dobavljač kakvog je pročitala slika
public class AiDobavljac
{
    public string Naziv { get; set; } = "";
    public string Adresa { get; set; } = "";
    public string Idb { get; set; } = "";
    public string Pdv { get; set; } = "";
}

// Zaglavlje ulazne fakture
public class AiZaglavljeFakture
{
    public string Broj { get; set; } = "";
    /// <summary>
    /// Null when the reply has no datum string or Datum cannot parse it.
    /// </summary>
    public DateTime? Datum { get; set; }
    public DateTime? DatumValute { get; set; }
    public decimal UkupnoBezPdv { get; set; }
    public decimal UkupnoPdv { get; set; }
    public decimal UkupnoSaPdv { get; set; }
}

// Jedna stavka sa ulazne fakture
public class AiStavka
{
    public int RedniBroj { get; set; }
    public string Naziv { get; set; } = "";
    public string Barkod { get; set; } = "";
    public string SifraDobavljaca { get; set; } = "";
    /// <summary>
    /// The parser overwrites this default, then puts "kom" back only when the reply's jm is blank
    /// or missing.
    /// </summary>
    public string Jm { get; set; } = "kom";
    public decimal Kolicina { get; set; }
    public decimal CijenaBezPdv { get; set; }
    public decimal RabatProcenat { get; set; }
    public decimal CijenaNakonRabata { get; set; }
    /// <summary>
    /// Broj overwrites this default. ParsirajFakturu restores 17 only for a priced line whose rate
    /// came back as zero.
    /// </summary>
    public decimal PdvStopa { get; set; } = 17m;
    public decimal IznosBezPdv { get; set; }

    // Cijena koja se koristi za kalkulaciju (nakon rabata ako postoji)
    public decimal CijenaZaKalkulaciju =>
        CijenaNakonRabata > 0 ? CijenaNakonRabata : CijenaBezPdv;
}

// Vrijednosti koje server vraća nazad
public class AiRezultat
{
    public bool Uspjeh { get; set; }

    /// <summary>
    /// Read from "kod" only in invoice replies, and kept even when Uspjeh is false.
    /// </summary>
    public string Kod { get; set; } = "";

    public AiDobavljac? Dobavljac { get; set; }
    public AiZaglavljeFakture? Faktura { get; set; }
    public List<AiStavka> Stavke { get; set; } = new();
    public string Poruka { get; set; } = "";
    public string Napomene { get; set; } = "";
    public string Model { get; set; } = "";
    public int TrajanjeMs { get; set; }

    /// <summary>
    /// The quota fields are filled only by ParsirajFakturu, before the success check, so a refused
    /// invoice request still reports its usage and limit.
    /// </summary>
    public int Potroseno { get; set; }
    public int BrojStrana { get; set; }
    public int Limit { get; set; }
    public int? Preostalo { get; set; }
    public bool PrekoKvote { get; set; }
    public string Paket { get; set; } = "";
}

// Jedna stavka troška sa fakture
public class AiStavkaTroska
{
    public string Opis { get; set; } = "";
    /// <summary>
    /// Broj and Tekst overwrite this, and ParsirajTrosak restores "OSTALO" when kategorija is
    /// blank.
    /// </summary>
    public string Kategorija { get; set; } = "OSTALO";
    public decimal IznosSaPdv { get; set; }
    public decimal PdvStopa { get; set; } = 17m;
}

// Vrijednosti za nalog troška koje server vraća nazad
public class AiTroskovRezultat
{
    public bool Uspjeh { get; set; }
    public AiDobavljac? Dobavljac { get; set; }
    public AiZaglavljeFakture? Faktura { get; set; }
    public List<AiStavkaTroska> Stavke { get; set; } = new();
    public string Poruka { get; set; } = "";
    public string Napomene { get; set; } = "";
    public string Model { get; set; } = "";
    public int TrajanjeMs { get; set; }
}

// Jedna transakcija kao što ju je AI pročitao sa izvoda
public class AiTransakcija
{
    public DateTime? Datum { get; set; }
    public string Opis { get; set; } = "";
    public decimal Iznos { get; set; }
    /// <summary>
    /// ParsirajIzvod sets this to UPLATA when tip is blank and upper-cases any other value.
    /// </summary>
    public string Tip { get; set; } = "UPLATA";
    public string Racun { get; set; } = "";
}

// Vrijednosti za bankarski izvod koje server vraća nazad
public class AiIzvodRezultat
{
    public bool Uspjeh { get; set; }
    public List<AiTransakcija> Transakcije { get; set; } = new();
    public string Poruka { get; set; } = "";
    public string Napomene { get; set; } = "";
    public string Model { get; set; } = "";
    public int TrajanjeMs { get; set; }

    /// <summary>
    /// Banka and RacunFirme are top-level reply fields read before the success check. The statement
    /// number, date and balances come from izvod_info only on success.
    /// </summary>
    public string Banka { get; set; } = "";
    public string RacunFirme { get; set; } = "";
    public string BrojIzvoda { get; set; } = "";
    public DateTime? DatumIzvoda { get; set; }
    public decimal PocetnoStanje { get; set; }
    public decimal KrajnjeStanje { get; set; }
}

/// <summary>
/// Keeps no per-call state. Each request builds its own form content, and only the HttpClient is
/// shared.
/// </summary>
public static class AiClient
{
    /// <summary>
    /// Created once through NapraviKlijent, so every request reuses the same handler settings and
    /// connections.
    /// </summary>
    private static readonly HttpClient Http = NapraviKlijent();

    /// <summary>
    /// MimeTip gives .png, .webp and .pdf their own types, while .jpg, .jpeg and any other
    /// extension go out as image/jpeg.
    /// </summary>
    public static readonly string[] PodrzaniFormati = { ".jpg", ".jpeg", ".png", ".webp", ".pdf" };

    /// <summary>
    /// Checked per file, from its length on disk, before any file is read.
    /// </summary>
    public const long MaxVelicina = 12 * 1024 * 1024;
    public const int MaxStrana = 5;

    /// <summary>
    /// The total limit binds before the per-page one: three 11 MiB pages pass one by one but total
    /// 33 MiB and are rejected.
    /// </summary>
    public const long MaxUkupno = 30L * 1024 * 1024;

    /// <summary>
    /// Both properties read LicencaService on every access, so the next request picks up a changed
    /// value.
    /// </summary>
    private static string ServerUrl => LicencaService.ServerUrl;
    private static string ApiKljuc => LicencaService.ApiKljuc;

    // ===== Faktura (ulazna faktura) =====

    public static Task<AiRezultat> ProcitajFakturu(string putanjaSlike) =>
        ProcitajFakturu(new[] { putanjaSlike });

    /// <summary>
    /// PosaljiSlike returns reply text only when its error is null, which is why t can be
    /// dereferenced after the error check.
    /// </summary>
    public static async Task<AiRezultat> ProcitajFakturu(IList<string> putanje)
    {
        var (t, greska, httpOk, httpKod) = await PosaljiSlike(putanje, "FAKTURA");
        if (greska != null) return new AiRezultat { Uspjeh = false, Poruka = greska };
        return ParsirajFakturu(t!, httpOk, httpKod);
    }

    // ===== Trošak (nalog troška) =====

    public static Task<AiTroskovRezultat> ProcitajTrosak(string putanjaSlike) =>
        ProcitajTrosak(new[] { putanjaSlike });

    /// <summary>
    /// Same flow as the invoice reader, with the document kind TROSAK and the expense parser.
    /// </summary>
    public static async Task<AiTroskovRezultat> ProcitajTrosak(IList<string> putanje)
    {
        var (t, greska, httpOk, httpKod) = await PosaljiSlike(putanje, "TROSAK");
        if (greska != null) return new AiTroskovRezultat { Uspjeh = false, Poruka = greska };
        return ParsirajTrosak(t!, httpOk, httpKod);
    }

    // ===== Bankarski izvod =====

    public static Task<AiIzvodRezultat> ProcitajIzvod(string putanjaSlike) =>
        ProcitajIzvod(new[] { putanjaSlike });

    /// <summary>
    /// Same flow as the invoice reader, with the document kind IZVOD and the statement parser.
    /// </summary>
    public static async Task<AiIzvodRezultat> ProcitajIzvod(IList<string> putanje)
    {
        var (t, greska, httpOk, httpKod) = await PosaljiSlike(putanje, "IZVOD");
        if (greska != null) return new AiIzvodRezultat { Uspjeh = false, Poruka = greska };
        return ParsirajIzvod(t!, httpOk, httpKod);
    }

    // ===== Zajednički prenos =====

    private static async Task<(string? odgovor, string? greska, bool httpOk, int httpKod)> PosaljiSlike(
        IList<string> putanje, string vrsta)
    {
        // The checks run in order (count, then each file's existence and size, then the total, key
        // and installation id) before anything is sent. The first failure wins and is returned
        // with status code 0.
        if (putanje == null || putanje.Count == 0)
            return (null, "Nijedna slika nije odabrana.", false, 0);

        if (putanje.Count > MaxStrana)
            return (null, $"Najviše {MaxStrana} strana po dokumentu, a odabrano je {putanje.Count}.", false, 0);

        long ukupno = 0;
        foreach (var p in putanje)
        {
            if (!File.Exists(p))
                return (null, "Fajl ne postoji: " + p, false, 0);

            var info = new FileInfo(p);
            // Sizes are shown in whole MiB by integer division, so a 13,000,000-byte page is
            // reported as 12 MB against a 12 MB limit.
            if (info.Length > MaxVelicina)
                return (null,
                    $"„{info.Name}“ je {info.Length / 1024 / 1024} MB, a dozvoljeno je do {MaxVelicina / 1024 / 1024} MB po strani — " +
                    "smanji rezoluciju na telefonu ili slikaj ponovo.",
                    false, 0);
            // A page that fails its own check stops the loop before it is added to the running
            // total.
            ukupno += info.Length;
        }

        if (ukupno > MaxUkupno)
            return (null,
                $"Sve strane zajedno su {ukupno / 1024 / 1024} MB, a dozvoljeno je do {MaxUkupno / 1024 / 1024} MB.",
                false, 0);

        // An empty or whitespace key stops the upload before any network call.
        if (string.IsNullOrWhiteSpace(ApiKljuc))
            return (null, "Tajni ključ nije upisan u LicencaService.cs — AI bez njega ne može raditi.", false, 0);

        // Missing registration gives the "" default, which the next check treats as not
        // registered.
        var id = LicencaSettings.Get("instalacija_id", "");
        if (string.IsNullOrWhiteSpace(id))
            return (null, "Instalacija nije registrovana na serveru. Provjeri internet i pokušaj ponovo.", false, 0);

        try
        {
            // The using disposes the form and every part added to it once the method leaves this
            // block.
            using var sadrzaj = new MultipartFormDataContent();
            sadrzaj.Add(new StringContent(id), "id");
            sadrzaj.Add(new StringContent(ApiKljuc), "apiKey");
            sadrzaj.Add(new StringContent("AiObrada"), "app");
            // vrsta is the only form field that differs between invoices, expenses and statements.
            sadrzaj.Add(new StringContent(vrsta), "vrsta");

            // Jedna strana se šalje kao „slika", više kao „slika[]".
            string imePolja = putanje.Count > 1 ? "slika[]" : "slika";
            foreach (var p in putanje)
            {
                // Each page is read fully into memory, which MaxVelicina and MaxUkupno keep within
                // bounds. The file name travels as the part's filename.
                var podaci = await File.ReadAllBytesAsync(p);
                var dio = new ByteArrayContent(podaci);
                dio.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(MimeTip(p));
                sadrzaj.Add(dio, imePolja, Path.GetFileName(p));
            }

            // ServerUrl is joined with "/ai.php" as plain text.
            using var odgovor = await Http.PostAsync(ServerUrl + "/ai.php", sadrzaj);

            // Because the handler does not follow redirects, any 3xx reply reaches this check. It
            // becomes an error that shows the Location target, or "(nepoznata)" when there is
            // none.
            if ((int)odgovor.StatusCode is >= 300 and < 400)
            {
                var cilj = odgovor.Headers.Location?.ToString() ?? "(nepoznata)";
                return (null,
                    "Server preusmjerava zahtjev na drugu adresu (" + cilj + ").\n\n" +
                    "Ispravi ServerUrl u LicencaService.cs (mora sadržavati 'www') — kod preusmjeravanja se slika gubi.",
                    false, 0);
            }

            // The body is read for every non-redirect status, including 4xx and 5xx, so a JSON
            // error with a poruka still reaches the parser. httpOk and the code feed its fallback
            // messages.
            var tekst = await odgovor.Content.ReadAsStringAsync();
            return (tekst, null, odgovor.IsSuccessStatusCode, (int)odgovor.StatusCode);
        }
        catch (TaskCanceledException)
        {
            // The HttpClient's three-minute timeout surfaces as TaskCanceledException.
            return (null, "Server nije odgovorio na vrijeme. Velike slike traju duže — pokušaj ponovo ili slikaj u manjoj rezoluciji.", false, 0);
        }
        catch (HttpRequestException ex)
        {
            return (null, "Nema veze sa serverom: " + ex.Message, false, 0);
        }
        catch (Exception ex)
        {
            return (null, "Greška: " + ex.Message, false, 0);
        }
    }

    /// <summary>
    /// Parses an invoice reply. Header and quota fields are read first, the method returns early on
    /// failure, and then the supplier, the invoice header and the items are read. Text that is not
    /// JSON becomes a failed result with a snippet of the reply.
    /// </summary>
    private static AiRezultat ParsirajFakturu(string tekst, bool httpOk, int httpKod)
    {
        try
        {
            using var doc = JsonDocument.Parse(tekst);
            var k = doc.RootElement;

            // Uspjeh is true only for a JSON true literal, so "true" as a string or the number 1
            // counts as failure.
            var r = new AiRezultat
            {
                Uspjeh = k.TryGetProperty("success", out var s) && s.ValueKind == JsonValueKind.True,
                Kod = Tekst(k, "kod"),
                Poruka = Tekst(k, "poruka"),
                Napomene = Tekst(k, "napomene"),
                Model = Tekst(k, "model"),
                Paket = Tekst(k, "paket"),
                TrajanjeMs = Cijeli(k, "trajanjeMs"),
                BrojStrana = Cijeli(k, "brojStrana"),
                Potroseno = Cijeli(k, "potroseno"),
                Limit = Cijeli(k, "limit"),
                PrekoKvote = k.TryGetProperty("prekoKvote", out var pk) && pk.ValueKind == JsonValueKind.True
            };

            // Preostalo stays null when the field is missing or not a whole number, so "unknown"
            // differs from zero pages left.
            if (k.TryGetProperty("preostalo", out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var preostalo))
                r.Preostalo = preostalo;

            // On failure the quota fields already read are kept. An empty poruka falls back by
            // transport status: HTTP 200 with success false gives "odbio", while a 500 gives
            // "vratio grešku".
            if (!r.Uspjeh)
            {
                if (string.IsNullOrWhiteSpace(r.Poruka))
                    r.Poruka = httpOk ? "Server je odbio zahtjev." : "Server je vratio grešku.";
                return r;
            }

            // Dobavljac stays null when the key is missing or not an object. The same holds for
            // Faktura below.
            if (k.TryGetProperty("dobavljac", out var d) && d.ValueKind == JsonValueKind.Object)
            {
                r.Dobavljac = new AiDobavljac
                {
                    Naziv = Tekst(d, "naziv"),
                    Adresa = Tekst(d, "adresa"),
                    Idb = Tekst(d, "idb"),
                    Pdv = Tekst(d, "pdv")
                };
            }

            if (k.TryGetProperty("faktura", out var f) && f.ValueKind == JsonValueKind.Object)
            {
                r.Faktura = new AiZaglavljeFakture
                {
                    Broj = Tekst(f, "broj"),
                    Datum = Datum(f, "datum"),
                    DatumValute = Datum(f, "datumValute"),
                    UkupnoBezPdv = Broj(f, "ukupnoBezPdv"),
                    UkupnoPdv = Broj(f, "ukupnoPdv"),
                    UkupnoSaPdv = Broj(f, "ukupnoSaPdv")
                };
            }

            if (k.TryGetProperty("stavke", out var st) && st.ValueKind == JsonValueKind.Array)
            {
                // redni follows the array position from 1 and stands in for a redniBroj that is
                // missing, zero or fractional. For example, the third element without a number
                // gets 3.
                int redni = 1;
                foreach (var el in st.EnumerateArray())
                {
                    var stavka = new AiStavka
                    {
                        RedniBroj = Cijeli(el, "redniBroj"),
                        Naziv = Tekst(el, "naziv"),
                        Barkod = Tekst(el, "barkod"),
                        SifraDobavljaca = Tekst(el, "sifraDobavljaca"),
                        Jm = Tekst(el, "jm"),
                        Kolicina = Broj(el, "kolicina"),
                        CijenaBezPdv = Broj(el, "cijenaBezPdv"),
                        RabatProcenat = Broj(el, "rabatProcenat"),
                        CijenaNakonRabata = Broj(el, "cijenaNakonRabata"),
                        PdvStopa = Broj(el, "pdvStopa"),
                        IznosBezPdv = Broj(el, "iznosBezPdv")
                    };

                    // Vrijednosti koje AI nije pročitao postave se na razuman raspon kako se stavka
                    // ne bi pojavila kao 0 × 0,00 u tabeli.
                    if (stavka.RedniBroj == 0) stavka.RedniBroj = redni;
                    if (string.IsNullOrWhiteSpace(stavka.Jm)) stavka.Jm = "kom";
                    // A zero or unreadable quantity becomes 1, so an item that only shows a price
                    // still counts once.
                    if (stavka.Kolicina == 0) stavka.Kolicina = 1;
                    // Only a priced line gets 17. A line with CijenaBezPdv 0 keeps rate 0, while a
                    // priced line whose rate was an explicit 0 also becomes 17.
                    if (stavka.PdvStopa == 0 && stavka.CijenaBezPdv > 0) stavka.PdvStopa = 17m;

                    r.Stavke.Add(stavka);
                    redni++;
                }
            }

            return r;
        }
        catch (JsonException)
        {
            // Only JSON syntax errors are caught here. The message uses the HTTP code passed in
            // from PosaljiSlike.
            return new AiRezultat
            {
                Uspjeh = false,
                Poruka = PorukaZaNeispravanJson(tekst, httpKod)
            };
        }
    }

    /// <summary>
    /// Parses an expense reply in the same order as the invoice parser, but without the quota
    /// fields, item numbering or due date.
    /// </summary>
    private static AiTroskovRezultat ParsirajTrosak(string tekst, bool httpOk, int httpKod)
    {
        try
        {
            using var doc = JsonDocument.Parse(tekst);
            var k = doc.RootElement;

            var r = new AiTroskovRezultat
            {
                Uspjeh = k.TryGetProperty("success", out var s) && s.ValueKind == JsonValueKind.True,
                Poruka = Tekst(k, "poruka"),
                Napomene = Tekst(k, "napomene"),
                Model = Tekst(k, "model"),
                TrajanjeMs = Cijeli(k, "trajanjeMs")
            };

            if (!r.Uspjeh)
            {
                if (string.IsNullOrWhiteSpace(r.Poruka))
                    r.Poruka = httpOk ? "Server je odbio zahtjev." : "Server je vratio grešku.";
                return r;
            }

            if (k.TryGetProperty("dobavljac", out var d) && d.ValueKind == JsonValueKind.Object)
            {
                r.Dobavljac = new AiDobavljac
                {
                    Naziv = Tekst(d, "naziv"),
                    Adresa = Tekst(d, "adresa"),
                    Idb = Tekst(d, "idb"),
                    Pdv = Tekst(d, "pdv")
                };
            }

            if (k.TryGetProperty("faktura", out var f) && f.ValueKind == JsonValueKind.Object)
            {
                // datumValute is not read, so DatumValute stays null in expense results.
                r.Faktura = new AiZaglavljeFakture
                {
                    Broj = Tekst(f, "broj"),
                    Datum = Datum(f, "datum"),
                    UkupnoBezPdv = Broj(f, "ukupnoBezPdv"),
                    UkupnoPdv = Broj(f, "ukupnoPdv"),
                    UkupnoSaPdv = Broj(f, "ukupnoSaPdv")
                };
            }

            if (k.TryGetProperty("stavke", out var st) && st.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in st.EnumerateArray())
                {
                    var stavka = new AiStavkaTroska
                    {
                        Opis = Tekst(el, "opis"),
                        Kategorija = Tekst(el, "kategorija"),
                        IznosSaPdv = Broj(el, "iznosSaPdv"),
                        PdvStopa = Broj(el, "pdvStopa")
                    };

                    // A blank category becomes "OSTALO", and a zero rate on a positive amount
                    // becomes 17, which mirrors the invoice rules.
                    if (string.IsNullOrWhiteSpace(stavka.Kategorija)) stavka.Kategorija = "OSTALO";
                    if (stavka.PdvStopa == 0 && stavka.IznosSaPdv > 0) stavka.PdvStopa = 17m;

                    r.Stavke.Add(stavka);
                }
            }

            return r;
        }
        catch (JsonException)
        {
            return new AiTroskovRezultat
            {
                Uspjeh = false,
                Poruka = PorukaZaNeispravanJson(tekst, httpKod)
            };
        }
    }

    /// <summary>
    /// Parses a statement reply. The bank and company account are read before the success check,
    /// and the statement header and transactions are read only on success.
    /// </summary>
    private static AiIzvodRezultat ParsirajIzvod(string tekst, bool httpOk, int httpKod)
    {
        try
        {
            using var doc = JsonDocument.Parse(tekst);
            var k = doc.RootElement;

            var r = new AiIzvodRezultat
            {
                Uspjeh = k.TryGetProperty("success", out var s) && s.ValueKind == JsonValueKind.True,
                Poruka = Tekst(k, "poruka"),
                Napomene = Tekst(k, "napomene"),
                Model = Tekst(k, "model"),
                TrajanjeMs = Cijeli(k, "trajanjeMs"),
                Banka = Tekst(k, "banka"),
                RacunFirme = Tekst(k, "racun_firme")
            };

            if (!r.Uspjeh)
            {
                if (string.IsNullOrWhiteSpace(r.Poruka))
                    r.Poruka = httpOk ? "Server je odbio zahtjev." : "Server je vratio grešku.";
                return r;
            }

            // The statement fields use snake_case keys, unlike the camelCase invoice fields.
            if (k.TryGetProperty("izvod_info", out var info) && info.ValueKind == JsonValueKind.Object)
            {
                r.BrojIzvoda = Tekst(info, "broj_izvoda");
                r.DatumIzvoda = Datum(info, "datum_izvoda");
                r.PocetnoStanje = Broj(info, "pocetno_stanje");
                r.KrajnjeStanje = Broj(info, "krajnje_stanje");
            }

            if (k.TryGetProperty("transakcije", out var tr) && tr.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in tr.EnumerateArray())
                {
                    // Iznos is stored as parsed with its sign unchanged. Tip is upper-cased, so
                    // "isplata" becomes "ISPLATA".
                    r.Transakcije.Add(new AiTransakcija
                    {
                        Datum = Datum(el, "datum"),
                        Opis = Tekst(el, "opis"),
                        Iznos = Broj(el, "iznos"),
                        Tip = string.IsNullOrWhiteSpace(Tekst(el, "tip")) ? "UPLATA" : Tekst(el, "tip").ToUpperInvariant(),
                        Racun = Tekst(el, "racun")
                    });
                }
            }

            return r;
        }
        catch (JsonException)
        {
            return new AiIzvodRezultat
            {
                Uspjeh = false,
                Poruka = PorukaZaNeispravanJson(tekst, httpKod)
            };
        }
    }

    // Poruka greške za odgovor koji nije JSON. Pokazuje stvarne prve znakove odgovora servera.
    private static string PorukaZaNeispravanJson(string tekst, int httpKod)
    {
        // Line breaks become spaces so the snippet stays on one line. A reply longer than 400
        // characters, such as an HTML error page, is cut to its first 400 plus "…".
        var odsjecak = (tekst ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        if (odsjecak.Length > 400) odsjecak = odsjecak.Substring(0, 400) + "…";
        if (odsjecak.Length == 0) odsjecak = "(prazan odgovor)";
        return $"Server je vratio odgovor koji nije JSON (HTTP {httpKod}).\n\nŠta je stiglo sa servera:\n{odsjecak}";
    }

    /// <summary>
    /// Only JSON strings count, so "broj": 123 gives "" rather than "123".
    /// </summary>
    private static string Tekst(JsonElement e, string ime) =>
        e.TryGetProperty(ime, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// A number that is a fraction or outside Int32, for example 3.5, gives 0 like a missing one.
    /// </summary>
    private static int Cijeli(JsonElement e, string ime) =>
        e.TryGetProperty(ime, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : 0;

    /// <summary>
    /// Accepts a JSON number directly, or a string in either decimal style. Any other kind, an
    /// empty string or a string that will not parse gives 0.
    /// </summary>
    private static decimal Broj(JsonElement e, string ime)
    {
        if (!e.TryGetProperty(ime, out var v)) return 0m;

        // AI nekad vrati broj u stringu sa bosanskim decimalnim zarezom ili tačkom kao separatorom
        // hiljada, a nekad čist broj. Prihvataju se oba oblika.
        if (v.ValueKind == JsonValueKind.Number) return v.TryGetDecimal(out var n) ? n : 0m;
        if (v.ValueKind != JsonValueKind.String) return 0m;

        // All spaces are removed, so "1 234,56" is handled like "1234,56".
        var s = (v.GetString() ?? "").Trim().Replace(" ", "");
        if (s.Length == 0) return 0m;

        // When both separators appear, dots are taken as thousands separators. A lone comma is the
        // decimal mark, but a lone dot stays a decimal point, so "1.234" reads as 1.234, not 1234.
        if (s.Contains(',') && s.Contains('.'))
            s = s.Replace(".", "").Replace(',', '.');   // 1.234,56 → 1234.56
        else if (s.Contains(','))
            s = s.Replace(',', '.');

        // Parsing uses the invariant culture, so by this point only a dot can act as the decimal
        // mark.
        return decimal.TryParse(s, System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0m;
    }

    /// <summary>
    /// DateTime.TryParse uses the machine's current culture, so the day-month order of numeric
    /// dates follows regional settings. Blank or unparsable text gives null.
    /// </summary>
    private static DateTime? Datum(JsonElement e, string ime)
    {
        var t = Tekst(e, ime);
        return DateTime.TryParse(t, out var dt) ? dt : null;
    }

    /// <summary>
    /// The extension is lower-cased first, so ".PNG" maps the same as ".png".
    /// </summary>
    private static string MimeTip(string putanja) => Path.GetExtension(putanja).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".webp" => "image/webp",
        ".pdf" => "application/pdf",
        _ => "image/jpeg"
    };

    /// <summary>
    /// With redirects off, PosaljiSlike sees 3xx replies itself. After three minutes a request
    /// fails with TaskCanceledException.
    /// </summary>
    private static HttpClient NapraviKlijent()
    {
        var handler = new HttpClientHandler
        {
            AllowAutoRedirect = false
        };
        return new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(3) };
    }
}
