/*
 * Stores string settings as a flat JSON object in licenca_settings.json beside the executable,
 * re-reading the whole file on every Get and Set, so nothing is cached between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace AiObrada;

internal static class LicencaSettings
{
    private static readonly string Putanja = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "licenca_settings.json");

    private static Dictionary<string, string> Ucitaj()
    {
        try
        {
            // A missing file, unparsable JSON or a literal null all yield an empty dictionary, so
            // Get returns its default.
            if (!File.Exists(Putanja)) return new Dictionary<string, string>();
            string json = File.ReadAllText(Putanja);
            return JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new Dictionary<string, string>();
        }
        catch { return new Dictionary<string, string>(); }
    }

    public static string Get(string kljuc, string podrazumijevano = "")
    {
        var d = Ucitaj();
        return d.TryGetValue(kljuc, out string? v) ? v : podrazumijevano;
    }

    public static void Set(string kljuc, string vrijednost)
    {
        try
        {
            var d = Ucitaj();
            d[kljuc] = vrijednost;
            // Write errors are swallowed.
            File.WriteAllText(Putanja, JsonSerializer.Serialize(d));
        }
        catch { }
    }
}
