/*
 * Sends requests to podrska.php on the licence server to list tickets, fetch one ticket's
 * messages, open a ticket or reply to one. Each public method only names an action and its own
 * fields. Posalji then adds the installation identity, sends the fields as a query string for GET
 * or as a form body for POST, and reads the JSON reply into RezultatPodrske. Callers only need to
 * check Uspjesno and show Poruka.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace AiObrada;

/// <summary>
/// Odgovor servera podrške. Greška (mreža, odbijanje, odgovor koji nije JSON) dolazi kao Poruka,
/// nikad kao izuzetak.
/// </summary>
public class RezultatPodrske
{
    /// <summary>
    /// Set true only after the reply parsed as JSON, was not refused and came with a success status
    /// code.
    /// </summary>
    public bool Uspjesno { get; set; }
    public string Poruka { get; set; } = "";
    /// <summary>
    /// Stays an empty list unless the reply carries a "tiketi" array; Poruke below works the same
    /// way for "poruke".
    /// </summary>
    public List<Tiket> Tiketi { get; set; } = new();
    public List<TiketPoruka> Poruke { get; set; } = new();
}

/// <summary>
/// Tiketi podrške na istom serveru kao AiClient (podrska.php), sa istim id, apiKey i app poljima.
/// </summary>
public static class PodrskaClient
{
    /// <summary>
    /// One client is shared by all calls; a request that runs past 30 seconds throws and ends in
    /// the connection message below.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Web defaults match JSON property names to C# properties without regard to case when the
    /// lists are deserialized.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static Task<RezultatPodrske> Tiketi() => Posalji(HttpMethod.Get, new() { ["akcija"] = "tiketi" });

    public static Task<RezultatPodrske> Poruke(long tiket) =>
        Posalji(HttpMethod.Get, new() { ["akcija"] = "poruke", ["tiket"] = tiket.ToString() });

    public static Task<RezultatPodrske> NoviTiket(string naslov, string tekst, string ekran) =>
        Posalji(HttpMethod.Post, new() { ["akcija"] = "novi", ["naslov"] = naslov, ["tekst"] = tekst, ["ekran"] = ekran });

    public static Task<RezultatPodrske> Odgovori(long tiket, string tekst) =>
        Posalji(HttpMethod.Post, new() { ["akcija"] = "odgovor", ["tiket"] = tiket.ToString(), ["tekst"] = tekst });

    private static async Task<RezultatPodrske> Posalji(HttpMethod metoda, Dictionary<string, string> polja)
    {
        var rez = new RezultatPodrske();
        // These three fields are written into the caller's dictionary after it was built, so they
        // overwrite any field of the same name an action supplied.
        polja["id"] = LicencaSettings.Get("instalacija_id", "");
        polja["apiKey"] = LicencaService.ApiKljuc;
        polja["app"] = "AiObrada";

        string tekst = "";
        try
        {
            string url = LicencaService.ServerUrl + "/podrska.php";
            // GET puts every field, URL-escaped, into the query string, e.g. tiket 42 appears as
            // tiket=42; POST sends the same fields as a form-encoded body.
            using var zahtjev = metoda == HttpMethod.Get
                ? new HttpRequestMessage(metoda, url + "?" + string.Join("&", polja.Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value))))
                : new HttpRequestMessage(metoda, url) { Content = new FormUrlEncodedContent(polja) };
            using var odgovor = await Http.SendAsync(zahtjev);
            tekst = await odgovor.Content.ReadAsStringAsync();

            // The body is parsed before the status code is looked at, so an HTML error page ends
            // in the JsonException branch, not in the HTTP error message.
            using var doc = JsonDocument.Parse(tekst);
            var k = doc.RootElement;
            // A missing "success" counts as success; only a present value other than true is a
            // refusal. Because this check comes first, a JSON refusal is reported with the
            // server's "poruka" (when it is a string) even on an HTTP error status.
            if (k.TryGetProperty("success", out var s) && s.ValueKind != JsonValueKind.True)
            {
                rez.Poruka = k.TryGetProperty("poruka", out var p) && p.ValueKind == JsonValueKind.String
                    ? p.GetString() ?? "" : "Server je odbio zahtjev.";
                return rez;
            }
            // Reached only for a JSON body that was not refused.
            if (!odgovor.IsSuccessStatusCode)
            {
                rez.Poruka = $"Server je vratio grešku (HTTP {(int)odgovor.StatusCode}).";
                return rez;
            }
            if (k.TryGetProperty("tiketi", out var t))
                rez.Tiketi = t.Deserialize<List<Tiket>>(Json) ?? new();
            if (k.TryGetProperty("poruke", out var pr))
                rez.Poruke = pr.Deserialize<List<TiketPoruka>>(Json) ?? new();
            rez.Uspjesno = true;
        }
        catch (JsonException)
        {
            // At most the first 200 characters of the raw body are shown, with an ellipsis when it
            // was cut.
            rez.Poruka = "Server podrške nije vratio ispravan odgovor: " + (tekst.Length > 200 ? tekst[..200] + "…" : tekst);
        }
        catch (Exception ex)
        {
            // Network failures and the 30-second timeout end here.
            rez.Poruka = "Nema veze sa serverom podrške: " + ex.Message;
        }
        return rez;
    }
}
