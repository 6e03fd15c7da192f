/*
 * Runs a small HTTP JSON API on HttpListener that hands uploaded files and statement data to three
 * delegates supplied by the host and returns their results. Pokreni starts the listener and then
 * an accept loop that is not awaited. Each accepted request gets its own task, which dispatches on
 * method and lowercased path. The endpoints parse the body into a JObject, call their delegate,
 * try to parse the returned string as JSON and wrap it in an envelope with uspjeh, poruka and
 * podaci. Zaustavi cancels the token and stops the listener, which ends the loop.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AiObrada
{
    public class MobilniApiServer
    {
        /// <summary>
        /// Created anew by each Pokreni call; it stays null until the first start.
        /// </summary>
        private HttpListener? _listener;
        /// <summary>
        /// Only the accept loop reads this, and only between accepts, so cancelling it does not
        /// interrupt an await already in progress.
        /// </summary>
        private System.Threading.CancellationTokenSource? _cts;
        private readonly Action<string> _log;

        /// <summary>
        /// False before Pokreni, after a failed Start and after Zaustavi.
        /// </summary>
        public bool Pokrenut => _listener?.IsListening ?? false;

        /// <summary>
        /// Each delegate returns a string that is expected to be JSON; the endpoints read optional
        /// "ok" and "poruka" fields from it.
        /// </summary>
        private readonly Func<byte[], string, int, Task<string>>         _obradiDokument;
        private readonly Func<byte[], string, string, Task<string>>      _analizirajIzvod;
        /// <summary>
        /// Receives the request body as reserialized JSON text, not the original bytes.
        /// </summary>
        private readonly Func<string, Task<string>>                      _knjiziIzvod;

        public MobilniApiServer(
            Action<string> log,
            Func<byte[], string, int, Task<string>> obradiDokument,
            Func<byte[], string, string, Task<string>> analizirajIzvod,
            Func<string, Task<string>> knjiziIzvod)
        {
            _log            = log;
            _obradiDokument = obradiDokument;
            _analizirajIzvod= analizirajIzvod;
            _knjiziIzvod    = knjiziIzvod;
        }

        /// <summary>
        /// The "+" prefix matches every host name, so on Windows it needs a URL reservation or
        /// admin rights. Failures are logged rather than thrown, and Pokrenut then stays false.
        /// </summary>
        public void Pokreni(int port = 8080)
        {
            try
            {
                _listener = new HttpListener();
                _listener.Prefixes.Add($"http://+:{port}/");
                _listener.Start();
                // The token source is created only after Start succeeds, so the loop's condition
                // can only be true while a listener is running.
                _cts = new System.Threading.CancellationTokenSource();
                _log($"✅ API server pokrenut na portu {port}{Environment.NewLine}");
                // The loop task is discarded, so its errors never reach the caller and only end
                // the loop.
                _ = SlusajZahtjeve();
            }
            catch (HttpListenerException httpEx)
            {
                _log($"⚠ Greška pokretanja API (kod {httpEx.ErrorCode}): {httpEx.Message}{Environment.NewLine}" +
                     "Najčešći uzrok: HttpListener na 'http://+:PORT/' traži admin prava.\n" +
                     "Rješenje (jednom, u cmd-u KAO ADMINISTRATOR):\n" +
                     $"  netsh http add urlacl url=http://+:{port}/ user=Everyone\n" +
                     "Poslije toga ne treba više pokretati program kao administrator." + Environment.NewLine);
            }
            catch (Exception ex) { _log("⚠ Greška pokretanja API: " + ex.Message + Environment.NewLine); }
        }

        public void Zaustavi()
        {
            _cts?.Cancel();
            _listener?.Stop();
            _log("⛔ API server zaustavljen." + Environment.NewLine);
        }

        // ── Glavni loop ───────────────────────────────────────────────
        private async Task SlusajZahtjeve()
        {
            // A null _cts, meaning the server was never started, skips the loop entirely.
            while (_cts != null && !_cts.Token.IsCancellationRequested)
            {
                try
                {
                    // Any exception here breaks the loop for good, including the one raised when
                    // Zaustavi stops the listener. Serving again requires another Pokreni.
                    var ctx = await _listener!.GetContextAsync();
                    // Not awaited, so a slow delegate does not block the next accept. Requests run
                    // concurrently, and the delegates may be called in parallel.
                    _ = ObradiZahtjev(ctx);
                }
                catch { break; }
            }
        }

        private async Task ObradiZahtjev(HttpListenerContext ctx)
        {
            // Lowercasing makes routes case-insensitive: "/API/Status" matches "/api/status". The
            // method comparison below is still exact.
            string path   = ctx.Request.Url?.AbsolutePath.ToLower() ?? "";
            string method = ctx.Request.HttpMethod;
            _log($"→ {method} {path}{Environment.NewLine}");

            try
            {
                // CORS preflight
                if (method == "OPTIONS")
                {
                    DodajCors(ctx.Response);
                    ctx.Response.StatusCode = 200;
                    ctx.Response.Close();
                    return;
                }

                // GET /api/status
                if (method == "GET" && path == "/api/status")
                {
                    await VratiJson(ctx, new { uspjeh = true, poruka = "Server aktivan" });
                    return;
                }

                // POST /api/dokument
                if (method == "POST" && path == "/api/dokument")
                {
                    await ObradiDokumentEndpoint(ctx);
                    return;
                }

                // POST /api/izvod/analiziraj
                if (method == "POST" && path == "/api/izvod/analiziraj")
                {
                    await AnalizirajIzvodEndpoint(ctx);
                    return;
                }

                // POST /api/izvod/knjizi
                if (method == "POST" && path == "/api/izvod/knjizi")
                {
                    await KnjiziIzvodEndpoint(ctx);
                    return;
                }

                // A known path with the wrong method also ends here, e.g. GET /api/dokument gets a
                // 404.
                await VratiGresku(ctx, 404, "Endpoint nije pronađen");
            }
            catch (Exception ex)
            {
                _log("⚠ Greška: " + ex.Message + Environment.NewLine);
                // The exception text goes to the client with status 500. This covers invalid
                // base64 and failures thrown by the delegates.
                await VratiGresku(ctx, 500, ex.Message);
            }
        }

        // ── Endpointi ─────────────────────────────────────────────────

        private async Task ObradiDokumentEndpoint(HttpListenerContext ctx)
        {
            var body = await CitajJson(ctx);
            if (body == null) { await VratiGresku(ctx, 400, "Neispravan JSON"); return; }

            // Prihvati oba formata: camelCase (mobilna) i PascalCase (desktop V5)
            string base64 = body["fajlBase64"]?.ToString() ?? body["FajlBase64"]?.ToString() ?? "";
            // When both spellings are sent, the camelCase key wins because it is checked first.
            // The mime type defaults to image/jpeg when absent.
            string mime   = body["fajlMimeType"]?.ToString() ?? body["FajlMimeType"]?.ToString() ?? "image/jpeg";
            // Defaults to 0 when absent. A non-numeric value throws in Value<int> and yields a
            // 500, not a 400.
            int vrsta = body["vrsta"]?.Value<int>() ?? body["Vrsta"]?.Value<int>() ?? 0;

            if (string.IsNullOrWhiteSpace(base64))
            { await VratiGresku(ctx, 400, "fajlBase64 je obavezan"); return; }

            // Malformed base64 throws FormatException here, which the dispatcher turns into a 500.
            byte[] fajlBytes = Convert.FromBase64String(base64);
            _log($"  Dokument: {fajlBytes.Length} B, vrsta={vrsta}{Environment.NewLine}");

            string rezultat = await _obradiDokument(fajlBytes, mime, vrsta);
            // A result that is not a JSON object, such as plain text or an array, leaves json
            // null. The reply is then uspjeh=true, the default poruka and podaci=null.
            var json = TryParseJson(rezultat) as JObject;
            await VratiJson(ctx, new
            {
                uspjeh = json?["ok"]?.Value<bool>() ?? true,
                poruka = json?["poruka"]?.ToString() ?? "Obrada završena",
                podaci = json
            });
        }

        private async Task AnalizirajIzvodEndpoint(HttpListenerContext ctx)
        {
            var body = await CitajJson(ctx);
            if (body == null) { await VratiGresku(ctx, 400, "Neispravan JSON"); return; }

            string base64 = body["fajlBase64"]?.ToString() ?? body["FajlBase64"]?.ToString() ?? "";
            string mime   = body["fajlMimeType"]?.ToString() ?? body["FajlMimeType"]?.ToString() ?? "image/jpeg";
            // The file name defaults to "dokument" when neither key is given.
            string naziv  = body["fajlNaziv"]?.ToString()    ?? body["FajlNaziv"]?.ToString()    ?? "dokument";

            if (string.IsNullOrWhiteSpace(base64))
            { await VratiGresku(ctx, 400, "fajlBase64 je obavezan"); return; }

            byte[] fajlBytes = Convert.FromBase64String(base64);
            _log($"  Izvod analiza: {fajlBytes.Length} B{Environment.NewLine}");

            string rezultat = await _analizirajIzvod(fajlBytes, mime, naziv);
            var json = TryParseJson(rezultat) as JObject;
            // Unlike the other endpoints, this one unwraps a nested "podaci" field when present
            // and otherwise returns the whole result object.
            await VratiJson(ctx, new
            {
                uspjeh = json?["ok"]?.Value<bool>() ?? true,
                poruka = json?["poruka"]?.ToString() ?? "Analiza završena",
                podaci = json?["podaci"] ?? (object?)json
            });
        }

        private async Task KnjiziIzvodEndpoint(HttpListenerContext ctx)
        {
            var body = await CitajJson(ctx);
            if (body == null) { await VratiGresku(ctx, 400, "Neispravan JSON"); return; }

            _log($"  Knjiženje izvoda...{Environment.NewLine}");

            // JObject.ToString produces indented JSON, so the delegate sees a reformatted copy of
            // the body.
            string rezultat = await _knjiziIzvod(body.ToString());
            var json = TryParseJson(rezultat) as JObject;
            // A missing "ok" counts as success, so only an explicit false reports failure.
            bool uspjeh = json?["ok"]?.Value<bool>() ?? true;
            string poruka = json?["poruka"]?.ToString() ?? "Knjiženje završeno";
            await VratiJson(ctx, new { uspjeh, poruka, podaci = json });
        }

        // ── Helpers ───────────────────────────────────────────────────

        private static async Task<JObject?> CitajJson(HttpListenerContext ctx)
        {
            try
            {
                // The whole body is buffered in memory and decoded as UTF-8 regardless of any
                // charset the client declares. An empty body or a top-level array fails
                // JObject.Parse, so null is returned, which callers turn into a 400.
                using var ms = new MemoryStream();
                await ctx.Request.InputStream.CopyToAsync(ms);
                string body = Encoding.UTF8.GetString(ms.ToArray());
                return JObject.Parse(body);
            }
            catch { return null; }
        }

        private static object? TryParseJson(string s)
        {
            // Returns the parsed token, or the original string when parsing fails or yields null,
            // as for the text "null". Callers cast the result to JObject, so any other outcome
            // becomes null.
            try { return JsonConvert.DeserializeObject(s) ?? s; }
            catch { return s; }
        }

        private static async Task VratiJson(HttpListenerContext ctx, object podaci)
        {
            // Always sends status 200, even when uspjeh is false, so clients must check the uspjeh
            // field.
            string json = JsonConvert.SerializeObject(podaci, Formatting.Indented);
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            DodajCors(ctx.Response);
            ctx.Response.ContentType   = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.StatusCode    = 200;
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }

        private static async Task VratiGresku(HttpListenerContext ctx, int kod, string poruka)
        {
            // The error body is compact and has no podaci field.
            string json = JsonConvert.SerializeObject(new { uspjeh = false, poruka });
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            DodajCors(ctx.Response);
            ctx.Response.ContentType   = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.StatusCode    = kod;
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }

        /// <summary>
        /// Called once per response on every reply path, including the OPTIONS preflight, so each
        /// header is added only once.
        /// </summary>
        private static void DodajCors(HttpListenerResponse r)
        {
            r.Headers.Add("Access-Control-Allow-Origin",  "*");
            r.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
            r.Headers.Add("Access-Control-Allow-Headers", "Content-Type, X-Vrsta, X-LicKey");
        }
    }
}
