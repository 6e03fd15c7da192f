/*
 * Supplies what a phone needs to reach the upload server on this PC: a local IPv4 address, a port
 * and a six-character token, each kept in LicencaSettings. QrSadrzaj combines them into the JSON
 * shown as a QR code. The class also checks for, and adds, an inbound Windows firewall rule for
 * the port by running netsh, with elevation when adding.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace AiObrada;

/// <summary>
/// Adresa i port mreznog servera za upload sa mobitela. Adresa i port imaju default (auto/8080),
/// ali se mogu rucno izabrati/namjestiti ako laptop ima vise aktivnih IP-ova (npr. Wi-Fi + Ethernet)
/// pa auto-izbor nije najbolji, ili ako je port 8080 zauzet. Token se cuva dok se eksplicitno
/// ne generise novi.
/// </summary>
public static class MrezaService
{
    /// <summary>
    /// The same rule name is used both to add the rule and to find it again.
    /// </summary>
    private const string NazivPravilaFirewall = "AiObrada - mobilni upload";

    public static List<MreznaAdresa> LokalneAdrese()
    {
        var rezultat = new List<MreznaAdresa>();
        try
        {
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Only interfaces that are up and not loopback are considered. Of their addresses,
                // only IPv4 ones outside the 169.254 link-local range are kept.
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (UnicastIPAddressInformation ua in nic.GetIPProperties().UnicastAddresses)
                {
                    if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    string ip = ua.Address.ToString();
                    if (ip.StartsWith("169.254.")) continue;
                    rezultat.Add(new MreznaAdresa { Ip = ip, Opis = nic.Name });
                }
            }
        }
        catch { }
        // DistinctBy keeps the first entry for each IP. If enumeration throws, the addresses
        // gathered so far are returned.
        return rezultat.DistinctBy(a => a.Ip).ToList();
    }

    public static string IzabranaAdresa()
    {
        string sacuvana = LicencaSettings.Get("mreza_adresa", "");
        var sve = LokalneAdrese();
        // A saved address is used only while some active interface still has it. Otherwise the
        // first address found is used, and an empty string is returned when none exists.
        if (!string.IsNullOrWhiteSpace(sacuvana) && sve.Any(a => a.Ip == sacuvana))
            return sacuvana;
        return sve.FirstOrDefault()?.Ip ?? "";
    }

    public static void PostaviAdresu(string ip) => LicencaSettings.Set("mreza_adresa", ip);

    public static int Port()
    {
        // Missing, unparsable or out-of-range values give 8080; for example, "0" and "70000" both
        // fall back.
        return int.TryParse(LicencaSettings.Get("mreza_port", ""), out int p) && p > 0 && p <= 65535 ? p : 8080;
    }

    public static void PostaviPort(int port) => LicencaSettings.Set("mreza_port", port.ToString());

    public static string Token()
    {
        string t = LicencaSettings.Get("mreza_token", "");
        // The first call without a stored token creates and saves one, so later calls return the
        // same value until NoviToken is called again.
        if (string.IsNullOrWhiteSpace(t)) t = NoviToken();
        return t;
    }

    public static string NoviToken()
    {
        const string alfabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        // Six characters are drawn with a cryptographic random generator from a 32-character set
        // that leaves out I, O, 0 and 1. That gives 32^6, about 1.07 billion, combinations.
        string novi = new(Enumerable.Range(0, 6).Select(_ => alfabet[RandomNumberGenerator.GetInt32(alfabet.Length)]).ToArray());
        LicencaSettings.Set("mreza_token", novi);
        return novi;
    }

    public static string QrSadrzaj()
    {
        string ip = IzabranaAdresa();
        int port = Port();
        string token = Token();
        // Built by string interpolation, with the port unquoted as a JSON number and the ip and
        // token as strings.
        return $"{{\"ip\":\"{ip}\",\"port\":{port},\"token\":\"{token}\",\"app\":\"AiObrada\"}}";
    }

    public static bool PraviloPostoji()
    {
        try
        {
            string izlaz = PokreniNetsh($"advfirewall firewall show rule name=\"{NazivPravilaFirewall}\"");
            // netsh show rule prints the rule name when the rule exists. Any failure to run netsh
            // counts as no rule.
            return izlaz.Contains(NazivPravilaFirewall, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>Otvara firewall port traženjem administratorske dozvole (UAC).</summary>
    public static bool ZatraziOtvaranjePorta()
    {
        try
        {
            int port = Port();
            // The elevated run gives no output to read, so success is judged by checking for the
            // rule afterwards. A refused UAC prompt makes Process.Start throw, which returns
            // false.
            PokreniNetsh($"advfirewall firewall add rule name=\"{NazivPravilaFirewall}\" " +
                         $"dir=in action=allow protocol=TCP localport={port}", zahtijevaAdmin: true);
            return PraviloPostoji();
        }
        catch { return false; }
    }

    private static string PokreniNetsh(string argumenti, bool zahtijevaAdmin = false)
    {
        var psi = new ProcessStartInfo("netsh", argumenti)
        {
            RedirectStandardOutput = !zahtijevaAdmin,
            UseShellExecute        = zahtijevaAdmin,
            CreateNoWindow         = true,
        };
        if (zahtijevaAdmin) psi.Verb = "runas";
        using Process? p = Process.Start(psi);
        if (p == null) return "";
        string izlaz = zahtijevaAdmin ? "" : p.StandardOutput.ReadToEnd();
        // Waits at most five seconds; any output has already been read to the end before this.
        p.WaitForExit(5000);
        return izlaz;
    }

    public class MreznaAdresa
    {
        public string Ip { get; set; } = "";
        public string Opis { get; set; } = "";
        public override string ToString()
            => string.IsNullOrWhiteSpace(Opis) ? Ip : $"{Ip}  ({Opis})";
    }
}
