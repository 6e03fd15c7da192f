/*
 * Declares plain data holders for messages, notices and tickets, with read-only properties that
 * turn raw values into display text. TiketPoruka treats a message as coming from support only when
 * Od is exactly "podrska".
 */
using System.Text.Json;
using System.Windows;
using Microsoft.Data.SqlClient;

namespace AiObrada;

public class TiketPoruka
{
    public string Od { get; set; } = "";
    public string Autor { get; set; } = "";
    public DateTime Datum { get; set; }
    public string Tekst { get; set; } = "";
    public string Akcija { get; set; } = "";
    public bool OdPodrske => Od == "podrska";
    /// <summary>
    /// Messages not from support show their Autor, or "Ti" when Autor is blank.
    /// </summary>
    public string AutorPrikaz => OdPodrske ? "OBROTIA podrška" : (string.IsNullOrWhiteSpace(Autor) ? "Ti" : Autor);
}

public class Obavijest
{
    public long Id { get; set; }
    public string Naslov { get; set; } = "";
    public string Tekst { get; set; } = "";
    public string Akcija { get; set; } = "";
    public DateTime Datum { get; set; }
}

public class Tiket
{
    public long Id { get; set; }
    public string Naslov { get; set; } = "";
    public string Status { get; set; } = "";
    public bool Neprocitano { get; set; }
    public string Prioritet { get; set; } = "";
    public string Prijavio { get; set; } = "";
    public DateTime Kreiran { get; set; }
    public DateTime Izmjena { get; set; }

    /// <summary>
    /// Unknown status codes are shown unchanged; an answered ticket gets the highlighted label only
    /// while Neprocitano is true.
    /// </summary>
    public string StatusPrikaz => Status switch
    {
        "novo" => "Poslano — čeka odgovor",
        "odgovoreno" => Neprocitano ? "● NOVI ODGOVOR" : "Odgovoreno",
        "ceka_korisnika" => "Čeka tvoj odgovor",
        "zatvoreno" => "Zatvoreno",
        _ => Status
    };
}
