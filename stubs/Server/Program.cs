// Stand-in for the maker's server (ai.php for reading, podrska.php for support), which can't be had
// here. It can't read pictures: each uploaded page holds, as UTF-8 JSON text, the reading the real
// server would give for it. It keeps support tickets in memory for each installation id and keeps
// no quota. Start: dotnet run --project stubs/Server [port], 5080 when none.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

int port = args.Length > 0 && int.TryParse(args[0], out int p) ? p : 5080;
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Stand-in server on http://127.0.0.1:{port}/ (ai.php, podrska.php)");

var tiketi = new Dictionary<string, List<JsonObject>>();
long sljedeciTiket = 1;

while (true)
{
    var ctx = await listener.GetContextAsync();
    JsonObject odgovor;
    try
    {
        var (polja, strane) = await Procitaj(ctx.Request);
        string putanja = ctx.Request.Url!.AbsolutePath;
        if (string.IsNullOrWhiteSpace(Polje(polja, "id")) || string.IsNullOrWhiteSpace(Polje(polja, "apiKey")))
            odgovor = Greska("Nedostaje id ili apiKey.");
        else if (putanja == "/ai.php" && ctx.Request.HttpMethod == "POST")
            odgovor = Citaj(Polje(polja, "vrsta"), strane);
        else if (putanja == "/podrska.php")
            odgovor = Podrska(Polje(polja, "id"), polja);
        else
            odgovor = Greska("Nepoznata putanja: " + putanja);
    }
    catch (Exception ex)
    {
        odgovor = Greska("Greška servera: " + ex.Message);
    }
    var bajtovi = Encoding.UTF8.GetBytes(odgovor.ToJsonString());
    ctx.Response.ContentType = "application/json; charset=utf-8";
    await ctx.Response.OutputStream.WriteAsync(bajtovi);
    ctx.Response.Close();
}

static JsonObject Greska(string poruka) => new() { ["success"] = false, ["poruka"] = poruka };

static string Polje(Dictionary<string, string> polja, string ime) => polja.TryGetValue(ime, out var v) ? v : "";

// Polja iz upita, forme ili multipart zahtjeva, i sadržaj poslanih strana redom.
static async Task<(Dictionary<string, string>, List<byte[]>)> Procitaj(HttpListenerRequest r)
{
    var polja = QueryHelpers.ParseQuery(r.Url!.Query).ToDictionary(x => x.Key, x => x.Value.ToString());
    var strane = new List<byte[]>();
    string tip = r.ContentType ?? "";
    if (tip.StartsWith("application/x-www-form-urlencoded"))
    {
        using var citac = new StreamReader(r.InputStream, Encoding.UTF8);
        foreach (var x in QueryHelpers.ParseQuery(await citac.ReadToEndAsync())) polja[x.Key] = x.Value.ToString();
    }
    else if (tip.StartsWith("multipart/form-data"))
    {
        var granica = HeaderUtilities.RemoveQuotes(MediaTypeHeaderValue.Parse(tip).Boundary).Value!;
        var citac = new MultipartReader(granica, r.InputStream);
        for (var dio = await citac.ReadNextSectionAsync(); dio != null; dio = await citac.ReadNextSectionAsync())
        {
            var cd = dio.GetContentDispositionHeader()!;
            if (cd.IsFileDisposition())
            {
                using var ms = new MemoryStream();
                await dio.Body.CopyToAsync(ms);
                strane.Add(ms.ToArray());
            }
            else polja[cd.Name.Value!] = await dio.ReadAsStringAsync();
        }
    }
    return (polja, strane);
}

// Odgovor prve strane, sa nizovima "stavke" i "transakcije" kasnijih strana dodanim redom.
static JsonObject Citaj(string vrsta, List<byte[]> strane)
{
    if (vrsta is not ("FAKTURA" or "TROSAK" or "IZVOD"))
        return Greska($"Nepoznata vrsta dokumenta: '{vrsta}' (očekuje se FAKTURA, TROSAK ili IZVOD).");
    if (strane.Count == 0)
        return Greska("Nijedna strana nije poslana.");

    JsonObject? rezultat = null;
    for (int i = 0; i < strane.Count; i++)
    {
        JsonObject? strana;
        try { strana = JsonNode.Parse(Encoding.UTF8.GetString(strane[i])) as JsonObject; }
        catch (Exception) { strana = null; }
        if (strana == null)
            return Greska($"Strana {i + 1} nije JSON tekst — ovaj server ne čita slike, nego u svakoj strani očekuje očitanje kao JSON.");

        if (rezultat == null) { rezultat = strana; continue; }
        foreach (var niz in new[] { "stavke", "transakcije" })
        {
            if (strana[niz] is not JsonArray dodatak) continue;
            if (rezultat[niz] is not JsonArray cilj) rezultat[niz] = cilj = new JsonArray();
            foreach (var el in dodatak.ToList())
            {
                dodatak.Remove(el);
                cilj.Add(el);
            }
        }
    }
    return rezultat!;
}

JsonObject Podrska(string id, Dictionary<string, string> polja)
{
    if (!tiketi.TryGetValue(id, out var lista)) tiketi[id] = lista = new List<JsonObject>();
    var sada = DateTime.Now;
    JsonObject? Tiket() => long.TryParse(Polje(polja, "tiket"), out long broj)
        ? lista.FirstOrDefault(t => (long)t["id"]! == broj) : null;
    JsonObject Poruka(string tekst) => new() { ["od"] = "korisnik", ["autor"] = "", ["datum"] = sada, ["tekst"] = tekst, ["akcija"] = "" };

    switch (Polje(polja, "akcija"))
    {
        case "tiketi":
            return new JsonObject { ["tiketi"] = new JsonArray(lista.Select(t => (JsonNode)new JsonObject
            {
                ["id"] = t["id"]!.DeepClone(), ["naslov"] = t["naslov"]!.DeepClone(), ["status"] = t["status"]!.DeepClone(),
                ["neprocitano"] = false, ["prioritet"] = "", ["prijavio"] = t["ekran"]!.DeepClone(),
                ["kreiran"] = t["kreiran"]!.DeepClone(), ["izmjena"] = t["izmjena"]!.DeepClone()
            }).ToArray()) };
        case "poruke":
            return Tiket() is { } tp
                ? new JsonObject { ["poruke"] = tp["poruke"]!.DeepClone() }
                : Greska("Tiket ne postoji.");
        case "novi":
            if (string.IsNullOrWhiteSpace(Polje(polja, "naslov")) || string.IsNullOrWhiteSpace(Polje(polja, "tekst")))
                return Greska("Naslov i tekst su obavezni.");
            lista.Add(new JsonObject
            {
                ["id"] = sljedeciTiket++, ["naslov"] = Polje(polja, "naslov"), ["status"] = "novo", ["ekran"] = Polje(polja, "ekran"),
                ["kreiran"] = sada, ["izmjena"] = sada, ["poruke"] = new JsonArray(Poruka(Polje(polja, "tekst")))
            });
            return new JsonObject { ["success"] = true };
        case "odgovor":
            if (Tiket() is not { } t) return Greska("Tiket ne postoji.");
            if (string.IsNullOrWhiteSpace(Polje(polja, "tekst"))) return Greska("Tekst je obavezan.");
            ((JsonArray)t["poruke"]!).Add(Poruka(Polje(polja, "tekst")));
            t["izmjena"] = sada;
            return new JsonObject { ["success"] = true };
        default:
            return Greska("Nepoznata akcija: " + Polje(polja, "akcija"));
    }
}
