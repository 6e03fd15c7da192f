/*
 * Tests PodrskaClient against a LazniServer that answers every request with status 200 and a fixed
 * JSON body. Each test checks both how the client reads that reply and which method, path and
 * fields it sends. The Server helper must run before the client is called, because it points
 * LicencaSettings at the local server. The settings are set through static calls, so each test
 * overwrites server_url and instalacija_id for every later call.
 */
using Xunit;

namespace AiObrada.Tests;

public class PodrskaTests
{
    /// <summary>
    /// Starts the fake server and writes its Url and the installation id INST-2 into
    /// LicencaSettings; the caller owns the returned server and disposes it with using.
    /// </summary>
    private static LazniServer Server(string tijelo)
    {
        var s = new LazniServer(_ => new Odgovor(200, tijelo));
        LicencaSettings.Set("server_url", s.Url);
        LicencaSettings.Set("instalacija_id", "INST-2");
        return s;
    }

    [Fact]
    public async Task TiketiSeCitajuSaPoljimaInstalacije()
    {
        using var s = Server("""{"tiketi":[{"id":5,"naslov":"Ne čita PDF","status":"odgovoreno","neprocitano":true,"kreiran":"2026-12-01T10:00:00"}]}""");

        var r = await PodrskaClient.Tiketi();

        Assert.True(r.Uspjesno);
        var t = Assert.Single(r.Tiketi);
        // An unread ticket whose status is odgovoreno is shown as "● NOVI ODGOVOR" rather than as
        // the raw status text.
        Assert.Equal((5L, "Ne čita PDF", "● NOVI ODGOVOR"), (t.Id, t.Naslov, t.StatusPrikaz));
        var z = Assert.Single(s.Zahtjevi);
        // The id field carries the instalacija_id written by Server, next to the client's API key
        // and app name.
        Assert.Equal(("GET", "/podrska.php", "tiketi", "INST-2", LicencaService.ApiKljuc, "AiObrada"),
            (z.Metoda, z.Putanja, z.Polja["akcija"], z.Polja["id"], z.Polja["apiKey"], z.Polja["app"]));
    }

    [Fact]
    public async Task PorukeOdabranogTiketa()
    {
        using var s = Server("""{"poruke":[{"od":"korisnik","tekst":"Pomoć","datum":"2026-12-01T10:00:00"},{"od":"podrska","tekst":"Evo"}]}""");

        var r = await PodrskaClient.Poruke(5);

        // The second message has no datum yet is still read; od values korisnik and podrska map to
        // these display authors.
        Assert.Equal(new[] { "Ti", "OBROTIA podrška" }, r.Poruke.Select(p => p.AutorPrikaz));
        Assert.Equal(("poruke", "5"), (s.Zahtjevi[0].Polja["akcija"], s.Zahtjevi[0].Polja["tiket"]));
    }

    [Fact]
    public async Task NoviTiketSaljeSvaPolja()
    {
        using var s = Server("""{"success":true}""");

        var r = await PodrskaClient.NoviTiket("Greška", "Ne radi knjiženje", "Glavni ekran");

        Assert.True(r.Uspjesno);
        var z = Assert.Single(s.Zahtjevi);
        Assert.Equal(("POST", "novi", "Greška", "Ne radi knjiženje", "Glavni ekran", "INST-2"),
            (z.Metoda, z.Polja["akcija"], z.Polja["naslov"], z.Polja["tekst"], z.Polja["ekran"], z.Polja["id"]));
    }

    [Fact]
    public async Task OdbijanjeINedostupanServerDolazeKaoPoruka()
    {
        // A success:false reply must come back as a failed result carrying the server's poruka
        // text.
        using (Server("""{"success":false,"poruka":"Tiket je zatvoren."}"""))
        {
            var r = await PodrskaClient.Odgovori(5, "Još uvijek ne radi");
            Assert.Equal((false, "Tiket je zatvoren."), (r.Uspjesno, r.Poruka));
        }

        // The first server is already disposed; a port from SlobodanPort with no server started on
        // it makes the connection fail, which the client reports as a failed result.
        LicencaSettings.Set("server_url", $"http://127.0.0.1:{LazniServer.SlobodanPort()}");
        var bezVeze = await PodrskaClient.Tiketi();
        Assert.False(bezVeze.Uspjesno);
        Assert.StartsWith("Nema veze sa serverom podrške", bezVeze.Poruka);
    }
}
