/*
 * Turns a document sent from a phone into work on the PC: the bytes are saved to a temp file, read
 * by AiClient, matched against the database by the posting services, and then shown in a WPF
 * review window, while the phone gets a short JSON reply. Invoices and expenses take that path
 * through ObradiDokument. Bank statements go through AnalizirajIzvod, which returns the parsed
 * lines to the phone, and then KnjiziIzvod, which takes the edited lines back and either opens
 * them on the PC or posts them at once. The catch blocks turn exceptions into JSON replies with ok
 * set to false. Temp files are removed in finally blocks once the awaited processing has finished.
 */
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AiObrada;

/// <summary>
/// Obrada skeniranog dokumenta stigla preko mrežnog servera (sa telefona):
/// vrsta 0 = ulazna faktura, vrsta 1 = trošak → u oba slučaja pregled se otvara na PC-u.
/// Servis sam sebi pravi privremenu kopiju i briše je na kraju obrade.
/// </summary>
public static class MobilniObradaService
{
    public static async Task<string> ObradiDokument(byte[] bajtovi, string mime, int vrsta)
    {
        // Declared outside the try so the finally block can delete the file. It stays null when
        // saving throws, and BrisiPrivremeno then does nothing.
        string? privremenaPutanja = null;
        try
        {
            // The upload is saved first because the AI readers take a file path, not bytes.
            privremenaPutanja = SnimiPrivremeno(bajtovi, mime);

            // vrsta 1 selects the expense path, and every other value, not only 0, selects the
            // invoice path.
            return vrsta == 1
                ? await ObradiTrosakSaTelefona(privremenaPutanja)
                : await ObradiKalkulacijuSaTelefona(privremenaPutanja);
        }
        catch (Exception ex)
        {
            // Any exception, including one from saving the file or from the AI call, becomes an ok
            // = false reply carrying the exception message.
            return Json(new { ok = false, poruka = "Greška: " + ex.Message });
        }
        finally
        {
            // Runs only after the awaited branch has completed, so the file still exists while the
            // AI reads it.
            BrisiPrivremeno(privremenaPutanja);
        }
    }

    /// <summary>Ulazna faktura: parametri knjiženja se čitaju iz postavki za mobilni unos,
    /// pregled se otvara na PC-u — na telefonu se samo potvrđuje da je posao poslan.</summary>
    private static async Task<string> ObradiKalkulacijuSaTelefona(string putanja)
    {
        AiRezultat ai = await AiClient.ProcitajFakturu(putanja);
        // Each stage returns early with its own message. AI failures are prefixed with "AI greška:
        // ", while the preview's message is passed on unchanged.
        if (!ai.Uspjeh)
            return Json(new { ok = false, poruka = "AI greška: " + ai.Poruka });

        PregledKalkulacije pregled = await RacunKnjizenjeService.PripremiPregled(ai);
        if (!pregled.Uspjesno)
            return Json(new { ok = false, poruka = pregled.Poruka });

        // Posting parameters come from the mobile-entry settings, each with a fallback. An
        // unparsable object code gives 1. The margin is parsed with the invariant culture, so a
        // stored "20.5" gives 20.5 and an unparsable value gives 20. DodajNaPostojeci is false, so
        // these parameters select creating a new document rather than adding to an existing one.
        var parametri = new ParametriKnjizenja
        {
            TipObjekta         = LicencaSettings.Get("mobilni_tip_objekta", "M"),
            SifraObjekta       = int.TryParse(LicencaSettings.Get("mobilni_sifra_objekta", "1"), out int so) ? so : 1,
            DodajNaPostojeci   = false,
            ImaPdvCheckbox     = LicencaSettings.Get("mobilna_pdv", "1") == "1",
            KoristiPostojecuCijenu = LicencaSettings.Get("mobilna_koristi_cijenu", "1") == "1",
            MarzaProcenat      = double.TryParse(LicencaSettings.Get("mobilna_marza", "20"),
                                    System.Globalization.NumberStyles.Any,
                                    System.Globalization.CultureInfo.InvariantCulture, out double m) ? m : 20,
        };

        // The window must be created on the UI thread. Invoke blocks until the delegate has run,
        // so the reply to the phone is built only after the window is shown.
        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
        {
            var win = new KalkulacijaPregledWindow(parametri);
            win.PopuniPodacima(pregled);
            win.Show();
            win.Activate();
        });

        // Nothing has been posted yet; the phone only learns that the preview is open. The message
        // gives the preview's line count and the matched supplier name.
        return Json(new
        {
            ok = true,
            poruka = $"Poslano na računar — {pregled.Stavke.Count} stavki, dobavljač: {pregled.Dobavljac.Naziv}. "
                   + "Pregledaj i potvrdi tamo prije knjiženja."
        });
    }

    private static async Task<string> ObradiTrosakSaTelefona(string putanja)
    {
        AiTroskovRezultat ai = await AiClient.ProcitajTrosak(putanja);
        if (!ai.Uspjeh)
            return Json(new { ok = false, poruka = "AI greška: " + ai.Poruka });

        PregledTroska pregled = await TroskovKnjizenjeService.PripremiPregled(ai);
        if (!pregled.Uspjesno)
            return Json(new { ok = false, poruka = pregled.Poruka });

        // Same flow as the invoice path, except that the expense window takes no posting
        // parameters.
        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
        {
            var win = new TroskovPregledWindow();
            win.PopuniPodacima(pregled);
            win.Show();
            win.Activate();
        });

        return Json(new
        {
            ok = true,
            poruka = $"Poslano na računar — {pregled.Stavke.Count} stavki, dobavljač: {pregled.Dobavljac.Naziv}. "
                   + "Pregledaj konta i potvrdi tamo prije knjiženja."
        });
    }

    /// <summary>
    /// Returns the parsed statement to the phone instead of opening a window, so its lines can be
    /// edited there before KnjiziIzvod is called.
    /// </summary>
    public static async Task<string> AnalizirajIzvod(byte[] bajtovi, string mime, string naziv)
    {
        string? privremenaPutanja = null;
        try
        {
            privremenaPutanja = SnimiPrivremeno(bajtovi, mime, nazivHint: naziv);
            AiIzvodRezultat ai = await AiClient.ProcitajIzvod(privremenaPutanja);
            if (!ai.Uspjeh)
                return Json(new { ok = false, poruka = "AI greška: " + ai.Poruka });

            RezultatParsiranjaIzvoda r = await IzvodKnjizenjeService.ParsirajIzvod(ai);
            if (!r.Uspjesno)
                return Json(new { ok = false, poruka = r.Poruka });

            // Flattens each parsed line into an anonymous object whose camel-case property names
            // become the JSON keys.
            var stavke = r.Stavke.Select(st => new
            {
                datum   = st.Datum,
                opis    = st.Opis,
                iznos   = st.Iznos,
                tip     = st.Tip,
                racun   = st.Racun,
                konto   = st.Konto,
                tipAna  = st.TipAna,
                sifraAna = st.SifraAna,
                kontoNepoznat = st.KontoNepoznat,
            }).ToList();

            // A successful reply has no ok field. It carries an info block and the stavke list,
            // with the statement date formatted as yyyy-MM-dd.
            return Json(new
            {
                info = new
                {
                    banka    = ai.Banka,
                    racun    = ai.RacunFirme,
                    brojIzvoda = r.BrojIzvoda,
                    datum    = r.DatumIzvoda.ToString("yyyy-MM-dd"),
                },
                stavke,
            });
        }
        catch (Exception ex)
        {
            return Json(new { ok = false, poruka = "Greška: " + ex.Message });
        }
        finally
        {
            BrisiPrivremeno(privremenaPutanja);
        }
    }

    /// <summary>Stiže nakon što je korisnik na telefonu pregledao/uredio stavke i kliknuo "Knjiži izvod".
    /// Ako zahtjev traži samo grid, izvod se šalje na računar (otvara se UI prozor za pregled).
    /// Inače se direktno knjiži sa telefona.</summary>
    public static Task<string> KnjiziIzvod(string podaci)
    {
        try
        {
            // A malformed body throws here and becomes an ok = false reply in the catch below.
            JObject j = JObject.Parse(podaci);
            // Missing keys fall back to defaults: samoGrid false, and an empty bank account and
            // statement number.
            bool samoGrid        = j["samoGrid"]?.Value<bool>() ?? false;
            string kontoBanke    = j["kontoBanke"]?.ToString() ?? "";
            string brojIzvoda    = j["brojIzvoda"]?.ToString() ?? "";

            var stavke = new List<StavkaIzvoda>();
            // A missing or non-array transakcije key leaves the list empty. Per line, absent
            // fields become empty strings, 0 or false, and tipAna becomes "-". A value that cannot
            // convert to the target type throws and fails the whole request.
            if (j["transakcije"] is JArray arr)
            {
                foreach (JToken a in arr)
                    stavke.Add(new StavkaIzvoda
                    {
                        Datum   = a["datum"]?.ToString() ?? "",
                        Opis    = a["opis"]?.ToString() ?? "",
                        Iznos   = a["iznos"]?.Value<double>() ?? 0,
                        Tip     = a["tip"]?.ToString() ?? "",
                        Racun   = a["racun"]?.ToString() ?? "",
                        Konto   = a["konto"]?.ToString() ?? "",
                        TipAna  = a["tipAna"]?.ToString() ?? "-",
                        SifraAna = a["sifraKomitenta"]?.Value<int>() ?? 0,
                        KontoNepoznat = a["kontoAlarm"]?.Value<bool>() ?? false,
                    });
            }

            // samoGrid opens the statement in the PC review window, using the bank account and
            // number from the request, and returns without posting.
            if (samoGrid)
            {
                System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                {
                    var win = new IzvodPregledWindow();
                    win.PopuniPodacima(stavke, "", "", brojIzvoda, null, kontoBanke);
                    win.Show();
                    win.Activate();
                });
                return Task.FromResult(Json(new { ok = true, poruka = $"Izvod poslan na računar ({stavke.Count} stavki) — pregledaj i knjiži tamo." }));
            }

            // Otherwise the lines are posted right away, and KnjiziOdmah's task is returned
            // directly.
            return KnjiziOdmah(stavke, kontoBanke, brojIzvoda);
        }
        catch (Exception ex)
        {
            return Task.FromResult(Json(new { ok = false, poruka = "Greška: " + ex.Message }));
        }
    }

    private static async Task<string> KnjiziOdmah(List<StavkaIzvoda> stavke, string kontoBanke, string brojIzvoda)
    {
        // Posts with today's date as the statement date, whatever dates the lines carry. The reply
        // holds the order number on success or the service's message on failure.
        RezultatKnjizenjaIzvoda r = await IzvodKnjizenjeService.KnjiziIzvod(stavke, kontoBanke, DateTime.Today, brojIzvoda, "");
        return Json(new { ok = r.Uspjesno, poruka = r.Uspjesno ? $"Izvod proknjižen direktno sa telefona — nalog br. {r.BrojNaloga}." : r.Poruka });
    }

    private static string SnimiPrivremeno(byte[] bajtovi, string mime, string? nazivHint = null)
    {
        // Unknown MIME types, including other image types, get .jpg.
        string ekstenzija = mime switch
        {
            "application/pdf" => ".pdf",
            "image/png"  => ".png",
            "image/webp" => ".webp",
            _            => ".jpg",
        };
        // A GUID in N format (32 hex digits) makes the name unique within the temp folder.
        string putanja = Path.Combine(Path.GetTempPath(), $"mobilni_{Guid.NewGuid():N}{ekstenzija}");
        File.WriteAllBytes(putanja, bajtovi);
        return putanja;
    }

    private static void BrisiPrivremeno(string? putanja)
    {
        // Blank or null means nothing was saved.
        if (string.IsNullOrWhiteSpace(putanja)) return;
        // Delete errors are swallowed, so cleanup inside a finally block never replaces the reply
        // already chosen.
        try { if (File.Exists(putanja)) File.Delete(putanja); } catch { }
    }

    /// <summary>
    /// Serializes with Newtonsoft defaults, so anonymous property names appear exactly as written.
    /// </summary>
    private static string Json(object o) => JsonConvert.SerializeObject(o);
}
