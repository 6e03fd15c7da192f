/*
 * Tests AiClient's readers for invoices, expenses and bank statements against a LazniServer that
 * gives every request one fixed status and body. Each test points the global settings at its own
 * fake server and an installation id, then checks both the parsed result and what the server
 * received. Because tests rewrite shared settings such as server_url, parallel runs are turned off
 * for the whole assembly.
 */
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AiObrada.Tests;

public class AiClientTests : IDisposable
{
    private readonly List<string> _fajlovi = new();

    /// <summary>
    /// Makes a zero-filled file of the requested size with a unique name; SetLength reaches sizes
    /// such as 11 MB without writing content.
    /// </summary>
    private string Fajl(long velicina = 10, string ekstenzija = ".jpg")
    {
        var p = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ekstenzija);
        using (var f = File.Create(p)) f.SetLength(velicina);
        _fajlovi.Add(p);
        return p;
    }

    /// <summary>
    /// Every request gets the same answer, and lokacija adds a Location header for redirects. Both
    /// settings are global, so each new server replaces the previous test's.
    /// </summary>
    private static LazniServer Server(int kod, string tijelo, string? lokacija = null)
    {
        var s = new LazniServer(_ => new Odgovor(kod, tijelo, lokacija));
        LicencaSettings.Set("server_url", s.Url);
        LicencaSettings.Set("instalacija_id", "INST-1");
        return s;
    }

    /// <summary>
    /// xUnit creates a new instance for each test, so this deletes only that test's temporary
    /// files.
    /// </summary>
    public void Dispose() { foreach (var f in _fajlovi) File.Delete(f); }

    [Fact]
    public async Task ProvjerePrijeSlanjaOdbijajuBezZahtjeva()
    {
        // The server runs only so the final assertion can show that none of the rejected calls
        // reached it.
        using var s = Server(200, "{\"success\":true}");
        var jedna = new[] { Fajl() };

        Assert.Equal("Nijedna slika nije odabrana.", (await AiClient.ProcitajFakturu(new List<string>())).Poruka);
        // Six copies of one path count as six pages, one over the five-page limit.
        Assert.StartsWith("Najviše 5 strana po dokumentu, a odabrano je 6",
            (await AiClient.ProcitajFakturu(Enumerable.Repeat(jedna[0], 6).ToList())).Poruka);
        var nema = Path.Combine(Path.GetTempPath(), "nema_" + Guid.NewGuid() + ".jpg");
        Assert.Equal("Fajl ne postoji: " + nema, (await AiClient.ProcitajTrosak(new[] { jedna[0], nema })).Poruka);
        // MaxVelicina + 1 bytes is one byte over the per-page limit, which the message states as
        // 12 MB.
        Assert.Contains("dozvoljeno je do 12 MB po strani",
            (await AiClient.ProcitajIzvod(new[] { jedna[0], Fajl(AiClient.MaxVelicina + 1) })).Poruka);
        // Three 11 MB pages each pass the per-page check but add up to 33 MB, over the 30 MB
        // total.
        var velike = new[] { Fajl(11 * 1024 * 1024), Fajl(11 * 1024 * 1024), Fajl(11 * 1024 * 1024) };
        Assert.Equal("Sve strane zajedno su 33 MB, a dozvoljeno je do 30 MB.", (await AiClient.ProcitajFakturu(velike)).Poruka);
        // An empty installation id is refused locally, before any request is made.
        LicencaSettings.Set("instalacija_id", "");
        var bezId = await AiClient.ProcitajFakturu(jedna);
        Assert.False(bezId.Uspjeh);
        Assert.StartsWith("Instalacija nije registrovana", bezId.Poruka);

        Assert.Empty(s.Zahtjevi);
    }

    [Fact]
    public async Task FakturaPopunjavaPodrazumijevaneVrijednostiIBrojeveSaZarezom()
    {
        // Amounts arrive both as numbers and as strings with dot thousands and comma decimals, and
        // fields are left out to exercise the defaults.
        using var s = Server(200, """
            {"success":true,"potroseno":3,"limit":100,"preostalo":97,"trajanjeMs":1234.5,
             "dobavljac":{"naziv":"Dobavljač d.o.o.","idb":"4200000000001","pdv":"200000000001"},
             "faktura":{"broj":"F-77","datum":"2026-12-01","ukupnoSaPdv":"1.234,56"},
             "stavke":[{"redniBroj":1.5,"naziv":"Mlijeko","cijenaBezPdv":"1.234,56","iznosBezPdv":1e30},
                       {"redniBroj":7,"naziv":"Hljeb","jm":"kg","kolicina":"2,5","pdvStopa":0,"cijenaBezPdv":0}]}
            """);

        var r = await AiClient.ProcitajFakturu(Fajl());

        Assert.True(r.Uspjeh);
        Assert.Equal("4200000000001", r.Dobavljac!.Idb);
        Assert.Equal(1234.56m, r.Faktura!.UkupnoSaPdv);
        Assert.Equal(new DateTime(2026, 12, 1), r.Faktura.Datum);
        Assert.Equal(97, r.Preostalo);
        var (prva, druga) = (r.Stavke[0], r.Stavke[1]);
        // Traced from the JSON above: redniBroj 1.5 comes back as 1, the missing jm as "kom", the
        // missing kolicina as 1, the missing pdvStopa as 17, "1.234,56" as 1234.56, and
        // iznosBezPdv 1e30 as 0.
        Assert.Equal((1, "kom", 1m, 17m, 1234.56m, 0m), (prva.RedniBroj, prva.Jm, prva.Kolicina, prva.PdvStopa, prva.CijenaBezPdv, prva.IznosBezPdv));
        // An explicit pdvStopa of 0 is kept rather than replaced by the default 17, and "2,5"
        // reads as 2.5.
        Assert.Equal((7, "kg", 2.5m, 0m), (druga.RedniBroj, druga.Jm, druga.Kolicina, druga.PdvStopa));

        var z = Assert.Single(s.Zahtjevi);
        Assert.Equal("/ai.php", z.Putanja);
        Assert.Equal(("INST-1", LicencaService.ApiKljuc, "AiObrada", "FAKTURA"),
            (z.Polja["id"], z.Polja["apiKey"], z.Polja["app"], z.Polja["vrsta"]));
        // A single page is uploaded under the field name slika.
        Assert.Equal(new[] { "slika" }, z.PoljaFajlova);
    }

    [Fact]
    public async Task TrosakSaViseStranaIPraznomKategorijom()
    {
        using var s = Server(200, """
            {"success":true,"dobavljac":{"naziv":"Elektro"},
             "stavke":[{"opis":"Struja","kategorija":"","iznosSaPdv":"117,00"},{"opis":"Taksa","kategorija":"STRUJA","iznosSaPdv":0}]}
            """);

        var r = await AiClient.ProcitajTrosak(new[] { Fajl(), Fajl(ekstenzija: ".png") });

        Assert.True(r.Uspjeh);
        // An empty kategorija falls back to OSTALO and the missing pdvStopa to 17.
        Assert.Equal(("OSTALO", 117m, 17m), (r.Stavke[0].Kategorija, r.Stavke[0].IznosSaPdv, r.Stavke[0].PdvStopa));
        // As with invoice items, an explicit 0 rate survives.
        Assert.Equal(("STRUJA", 0m), (r.Stavke[1].Kategorija, r.Stavke[1].PdvStopa));
        var z = Assert.Single(s.Zahtjevi);
        Assert.Equal("TROSAK", z.Polja["vrsta"]);
        // Two pages go up as two slika[] parts, unlike the plain slika field used for one page.
        Assert.Equal(new[] { "slika[]", "slika[]" }, z.PoljaFajlova);
    }

    [Fact]
    public async Task IzvodCitaInfoITipTransakcije()
    {
        using var s = Server(200, """
            {"success":true,"banka":"Banka","racun_firme":"1610000000000000",
             "izvod_info":{"broj_izvoda":"12","datum_izvoda":"2026-12-10","pocetno_stanje":"1.000,00","krajnje_stanje":1500.5},
             "transakcije":[{"opis":"Kupac","iznos":"600,50","racun":"1540000000000000"},{"opis":"Dobavljač","iznos":100,"tip":"isplata"}]}
            """);

        var r = await AiClient.ProcitajIzvod(Fajl(ekstenzija: ".pdf"));

        Assert.True(r.Uspjeh);
        Assert.Equal(("12", new DateTime(2026, 12, 10), 1000m, 1500.5m, "1610000000000000"),
            (r.BrojIzvoda, r.DatumIzvoda, r.PocetnoStanje, r.KrajnjeStanje, r.RacunFirme));
        // The first transaction has no tip and is read as UPLATA; the given "isplata" comes back
        // upper-cased.
        Assert.Equal(new[] { "UPLATA", "ISPLATA" }, r.Transakcije.Select(t => t.Tip));
        Assert.Equal(600.5m, r.Transakcije[0].Iznos);
        Assert.Equal("IZVOD", Assert.Single(s.Zahtjevi).Polja["vrsta"]);
    }

    /// <summary>
    /// With status 200 the server's message passes through, or the default refusal text stands in
    /// when there is none; with status 500 the error-status text appears even though the body is a
    /// JSON refusal.
    /// </summary>
    [Theory]
    [InlineData(200, "{\"success\":false,\"poruka\":\"Kvota je potrošena.\"}", "Kvota je potrošena.")]
    [InlineData(200, "{\"success\":false}", "Server je odbio zahtjev.")]
    [InlineData(500, "{\"success\":false}", "Server je vratio grešku.")]
    public async Task OdbijanjeSaIBezPoruke(int kod, string tijelo, string poruka)
    {
        using var s = Server(kod, tijelo);
        var r = await AiClient.ProcitajFakturu(Fajl());
        Assert.False(r.Uspjeh);
        Assert.Equal(poruka, r.Poruka);
    }

    [Fact]
    public async Task OdgovorKojiNijeJsonIPreusmjerenje()
    {
        using (Server(500, "<html>\nFatal error\n</html>"))
        {
            var r = await AiClient.ProcitajIzvod(Fajl());
            Assert.False(r.Uspjeh);
            // Line breaks in the non-JSON body become spaces in the part of the message that
            // quotes it.
            Assert.Equal("Server je vratio odgovor koji nije JSON (HTTP 500).\n\nŠta je stiglo sa servera:\n<html> Fatal error </html>", r.Poruka);
        }
        // A 301 is reported with its target address rather than followed.
        using (Server(301, "", "http://drugi.example/ai.php"))
        {
            var r = await AiClient.ProcitajTrosak(Fajl());
            Assert.False(r.Uspjeh);
            Assert.StartsWith("Server preusmjerava zahtjev na drugu adresu (http://drugi.example/ai.php).", r.Poruka);
        }
    }
}
