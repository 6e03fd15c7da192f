/*
 * Fake HTTP server for the tests: it listens on a free loopback port, records each request's
 * method, path, fields and file field names, and answers through the function given to the
 * constructor. The listening loop runs on a background task from construction until Dispose closes
 * the listener. A test can read Zahtjevi once its client call returns, because each request is
 * recorded before its answer is written.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

namespace AiObrada.Tests;

/// <summary>Jedan primljeni zahtjev: putanja, polja (upit, forma ili multipart) i imena polja fajlova.</summary>
public record Zahtjev(string Metoda, string Putanja, Dictionary<string, string> Polja, List<string> PoljaFajlova);

/// <summary>Odgovor laznog servera.</summary>
public record Odgovor(int Kod, string Tijelo, string? Lokacija = null);

/// <summary>
/// Test helper: HttpListener on 127.0.0.1 that records each request and answers with a given function.
/// </summary>
public sealed class LazniServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Func<Zahtjev, Odgovor> _odgovor;
    public string Url { get; }
    public List<Zahtjev> Zahtjevi { get; } = new();

    public LazniServer(Func<Zahtjev, Odgovor> odgovor)
    {
        _odgovor = odgovor;
        // Url has no trailing slash, so the listener prefix adds one.
        Url = $"http://127.0.0.1:{SlobodanPort()}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(Slusaj);
    }

    /// <summary>
    /// Binding to port 0 lets the operating system pick a free port, which is read and then
    /// released for the caller to use.
    /// </summary>
    public static int SlobodanPort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    private async Task Slusaj()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            // Once Dispose closes the listener, GetContextAsync throws, and that ends the loop.
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            var z = await Procitaj(ctx.Request);
            // The loop runs on a thread-pool thread while the test thread reads the list, hence
            // the lock.
            lock (Zahtjevi) Zahtjevi.Add(z);
            // The answer function gets the recorded request, though the tests here ignore it and
            // always answer the same.
            var o = _odgovor(z);
            var bajtovi = Encoding.UTF8.GetBytes(o.Tijelo);
            ctx.Response.StatusCode = o.Kod;
            // RedirectLocation sets the Location header that the redirect tests check for.
            if (o.Lokacija != null) ctx.Response.RedirectLocation = o.Lokacija;
            await ctx.Response.OutputStream.WriteAsync(bajtovi);
            ctx.Response.Close();
        }
    }

    private static async Task<Zahtjev> Procitaj(HttpListenerRequest r)
    {
        var polja = QueryHelpers.ParseQuery(r.Url!.Query).ToDictionary(p => p.Key, p => p.Value.ToString());
        var fajlovi = new List<string>();
        var tip = r.ContentType ?? "";
        if (tip.StartsWith("application/x-www-form-urlencoded"))
        {
            using var citac = new StreamReader(r.InputStream);
            foreach (var p in QueryHelpers.ParseQuery(await citac.ReadToEndAsync())) polja[p.Key] = p.Value.ToString();
        }
        else if (tip.StartsWith("multipart/form-data"))
        {
            var granica = HeaderUtilities.RemoveQuotes(MediaTypeHeaderValue.Parse(tip).Boundary).Value!;
            var citac = new MultipartReader(granica, r.InputStream);
            for (var dio = await citac.ReadNextSectionAsync(); dio != null; dio = await citac.ReadNextSectionAsync())
            {
                var cd = dio.GetContentDispositionHeader()!;
                // A file part is recorded by its form field name only; its bytes are never read.
                if (cd.IsFileDisposition()) fajlovi.Add(cd.Name.Value!);
                else polja[cd.Name.Value!] = await dio.ReadAsStringAsync();
            }
        }
        // Query fields are taken first, so a form or multipart field of the same name overwrites
        // them.
        return new Zahtjev(r.HttpMethod, r.Url.AbsolutePath, polja, fajlovi);
    }

    public void Dispose() => _listener.Close();
}
