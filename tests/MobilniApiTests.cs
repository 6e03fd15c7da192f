/*
 * Tests MobilniApiServer wired to MobilniObradaService's handlers. Each test starts a fresh server
 * on a free port and Dispose stops it, while all tests share one HttpClient. The checks cover
 * routing, malformed request bodies, the CORS preflight, and an AI refusal passed back as a failed
 * answer. MrezaServiceTests covers the fallback for the stored port, token persistence and the QR
 * payload.
 */
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AiObrada.Tests;

/// <summary>MobilniApiServer joined with MobilniObradaService's handlers as MainWindow joins them.</summary>
public class MobilniApiTests : IDisposable
{
    private static readonly HttpClient Http = new();
    private readonly MobilniApiServer _server;
    private readonly string _url;

    public MobilniApiTests()
    {
        int port = LazniServer.SlobodanPort();
        _url = $"http://127.0.0.1:{port}";
        // The first constructor argument gets a callback that ignores its input.
        _server = new MobilniApiServer(_ => { },
            MobilniObradaService.ObradiDokument, MobilniObradaService.AnalizirajIzvod, MobilniObradaService.KnjiziIzvod);
        _server.Pokreni(port);
    }

    public void Dispose() => _server.Zaustavi();

    /// <summary>
    /// Every answer body is parsed as a JSON object, so a non-JSON reply fails the test.
    /// </summary>
    private async Task<(HttpStatusCode, JObject)> Posalji(HttpMethod metoda, string putanja, string? tijelo = null)
    {
        var z = new HttpRequestMessage(metoda, _url + putanja);
        if (tijelo != null) z.Content = new StringContent(tijelo, Encoding.UTF8, "application/json");
        var o = await Http.SendAsync(z);
        return (o.StatusCode, JObject.Parse(await o.Content.ReadAsStringAsync()));
    }

    [Fact]
    public async Task StatusINepoznataPutanja()
    {
        var (kod, json) = await Posalji(HttpMethod.Get, "/api/status");
        Assert.Equal((HttpStatusCode.OK, true), (kod, json["uspjeh"]!.Value<bool>()));

        (kod, json) = await Posalji(HttpMethod.Get, "/api/nepoznato");
        // An unknown path gets 404 with the same JSON shape and uspjeh false.
        Assert.Equal((HttpStatusCode.NotFound, false), (kod, json["uspjeh"]!.Value<bool>()));
    }

    [Fact]
    public async Task NeispravanZahtjevVraca400()
    {
        var (kod, json) = await Posalji(HttpMethod.Post, "/api/dokument", "ovo nije json");
        Assert.Equal((HttpStatusCode.BadRequest, "Neispravan JSON"), (kod, json["poruka"]!.ToString()));

        (kod, json) = await Posalji(HttpMethod.Post, "/api/dokument", """{"vrsta":1}""");
        Assert.Equal((HttpStatusCode.BadRequest, "fajlBase64 je obavezan"), (kod, json["poruka"]!.ToString()));
    }

    [Fact]
    public async Task OptionsVracaCorsZaglavlja()
    {
        // An OPTIONS preflight is answered 200 with CORS headers that allow any origin.
        var o = await Http.SendAsync(new HttpRequestMessage(HttpMethod.Options, _url + "/api/dokument"));
        Assert.Equal(HttpStatusCode.OK, o.StatusCode);
        Assert.Equal("*", o.Headers.GetValues("Access-Control-Allow-Origin").Single());
        Assert.Equal("GET, POST, OPTIONS", o.Headers.GetValues("Access-Control-Allow-Methods").Single());
    }

    [Fact]
    public async Task OdbijenaObradaStizeKaoNeuspjeh()
    {
        // A second fake server stands in as the AI reader and refuses every request.
        using var citac = new LazniServer(_ => new Odgovor(200, """{"success":false,"poruka":"Kvota je potrošena."}"""));
        LicencaSettings.Set("server_url", citac.Url);
        LicencaSettings.Set("instalacija_id", "INST-3");
        // The uploaded file is just "{}" in base64; its content does not matter because the reader
        // refuses anyway.
        string fajl = Convert.ToBase64String(Encoding.UTF8.GetBytes("{}"));

        var (kod, json) = await Posalji(HttpMethod.Post, "/api/izvod/analiziraj",
            $$"""{"fajlBase64":"{{fajl}}","fajlMimeType":"application/pdf"}""");

        Assert.Equal(HttpStatusCode.OK, kod);
        Assert.False(json["uspjeh"]!.Value<bool>());
        // HTTP stays 200; the refusal arrives as uspjeh false, with the reader's message after an
        // "AI greška: " prefix.
        Assert.Equal("AI greška: Kvota je potrošena.", json["poruka"]!.ToString());
        // Shows that statement analysis sent vrsta IZVOD to the reader.
        Assert.Equal("IZVOD", Assert.Single(citac.Zahtjevi).Polja["vrsta"]);

        // Refused by the reader on Windows; here the path stops earlier, as WPF is missing.
        // Both answer ok=false.
        (_, json) = await Posalji(HttpMethod.Post, "/api/dokument", $$"""{"fajlBase64":"{{fajl}}","vrsta":1}""");
        Assert.False(json["uspjeh"]!.Value<bool>());
    }
}

public class MrezaServiceTests
{
    /// <summary>
    /// Empty, zero and out-of-range values (70000 is above 65535) all fall back to 8080.
    /// </summary>
    [Theory]
    [InlineData("", 8080)]
    [InlineData("0", 8080)]
    [InlineData("70000", 8080)]
    [InlineData("9090", 9090)]
    public void PortSeVracaNa8080(string sacuvan, int ocekivan)
    {
        LicencaSettings.Set("mreza_port", sacuvan);
        Assert.Equal(ocekivan, MrezaService.Port());
    }

    [Fact]
    public void TokenOstajeDoNovogTokena()
    {
        LicencaSettings.Set("mreza_token", "");
        string prvi = MrezaService.Token();
        Assert.Matches("^[A-HJ-NP-Z2-9]{6}$", prvi);
        // The first call creates and stores a token, and later calls return it until NoviToken
        // replaces it.
        Assert.Equal(prvi, MrezaService.Token());

        string novi = MrezaService.NoviToken();
        Assert.NotEqual(prvi, novi);
        Assert.Equal(novi, MrezaService.Token());
    }

    [Fact]
    public void QrNosiAdresuPortServeraIToken()
    {
        // The stored port is what the QR payload must then carry.
        MrezaService.PostaviPort(9123);
        var qr = JObject.Parse(MrezaService.QrSadrzaj());
        Assert.Equal(MrezaService.IzabranaAdresa(), qr["ip"]!.ToString());
        Assert.Equal(9123, qr["port"]!.Value<int>());
        Assert.Equal(MrezaService.Token(), qr["token"]!.ToString());
    }
}
