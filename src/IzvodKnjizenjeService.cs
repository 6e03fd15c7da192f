/*
 * Turns a bank statement read by AI into journal lines, then posts them as one order in the SQL
 * Server ledger. ParsirajIzvod is the first stage: it matches each transaction to a partner in
 * Komitenti by account number and then by name, picks an account from Konta, and flags lines that
 * still need attention. It also suggests a bank account. KnjiziIzvod takes the lines, possibly
 * edited in between, and writes an OpisNaloga header, one GlavnaKnjiga line per item and one bank
 * total line inside a single serializable transaction, creating partners or storing their account
 * numbers on the way. Both stages read the connection string from DbConnection and open their own
 * connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace AiObrada
{
    public static class IzvodKnjizenjeService
    {
        /// <summary>
        /// Builds the preview of a statement without posting anything, though partner account
        /// numbers found by name are saved straight away. Any exception inside the database part is
        /// turned into a message with Uspjesno false, so callers check Uspjesno and Poruka rather
        /// than catching.
        /// </summary>
        public static async Task<RezultatParsiranjaIzvoda> ParsirajIzvod(AiIzvodRezultat ai)
        {
            var rez = new RezultatParsiranjaIzvoda();

            // A failed AI result passes its message through unchanged and leaves Uspjesno at its
            // default, before any database work.
            if (!ai.Uspjeh) { rez.Poruka = ai.Poruka; return rez; }

            rez.BrojIzvoda  = ai.BrojIzvoda;
            // A statement without a date falls back to today's date, so the posting always has a
            // date to use.
            rez.DatumIzvoda = ai.DatumIzvoda ?? DateTime.Today;
            rez.RacunFirme  = ai.RacunFirme ?? "";

            // With no transactions there is nothing to match, so the method returns before opening
            // a connection.
            if (ai.Transakcije.Count == 0)
            {
                rez.Poruka = "AI nije vratio nijednu transakciju.";
                return rez;
            }

            string cs = DbConnection.DobijConnString();
            if (string.IsNullOrWhiteSpace(cs))
            {
                rez.Poruka = "Nema veze sa bazom — provjeri Postavke.";
                return rez;
            }

            try
            {
                // One open connection serves every lookup for every transaction. No transaction is
                // started, so the account numbers saved by PronadjiIliNauciKomitenta are committed
                // as they happen.
                using var conn = new SqlConnection(cs);
                await conn.OpenAsync();

                // Each AI transaction becomes exactly one StavkaIzvoda, in the same order as the
                // input.
                foreach (var t in ai.Transakcije)
                {
                    string datum      = t.Datum?.ToString("dd.MM.yyyy") ?? "";
                    string opis       = t.Opis;
                    // A missing type counts as UPLATA. Below, any type containing UPLATA is
                    // treated as money in, and every other type as money out.
                    string tip        = (t.Tip ?? "UPLATA").ToUpperInvariant();
                    // The amount is carried as double in StavkaIzvoda and is converted back to
                    // decimal when posted.
                    double iznos      = (double)t.Iznos;
                    string ziroRacun  = t.Racun ?? "";

                    string tipAna     = "-";
                    int    sifraKomitenta = 0;
                    string konto;

                    // KORAK 1: Pronađi komitenta preko ŽiroRačuna
                    var dt = await PronadjiKomitentaPrekoRacuna(ziroRacun, conn);

                    // KORAK 2: Ako nije pronađen preko računa, traži preko naziva i usput ga uči IBAN
                    if (dt.Rows.Count == 0 && !string.IsNullOrEmpty(opis))
                    {
                        // This second search is used only when the normalized account lookup found
                        // nothing and there is a description to search by name.
                        dt = await PronadjiIliNauciKomitenta(opis, ziroRacun, conn);
                    }

                    // KORAK 3: Odredi komitenta i konto za knjiženje
                    if (dt.Rows.Count > 0)
                    {
                        // When several partners match, only the first row returned is used.
                        sifraKomitenta = Convert.ToInt32(dt.Rows[0]["SIFRA"]);
                        // The analytic type is K whether or not a partner was found. A line with
                        // TipAna K and code 0 later makes KnjiziIzvod create a new partner.
                        tipAna         = "K";
                        // Za uplatu koristimo svoj kupacki konto, za isplatu svoj dobavljački
                        konto = tip.Contains("UPLATA")
                            ? (dt.Rows[0]["konto"].ToString()?.Trim() ?? "")
                            : (dt.Rows[0]["PROTUKONTO"].ToString()?.Trim() ?? "");
                    }
                    else
                    {
                        // Komitent nije pronađen — koristi podrazumjevane šifarske konte
                        konto = tip.Contains("UPLATA") ? "2110" : "4320";
                        // Example: an unknown payer on an UPLATA gets konto 2110 with SifraAna 0,
                        // so NedostajeSifra below becomes true.
                        tipAna = "K";
                        sifraKomitenta = 0; 
                    }

                    // NedostajeSifra is true only when the account starts with 2110 or 4320 and no
                    // partner code was found. A matched partner with its own accounts gives false.
                    // KontoNepoznat is true when the chosen account is not in Konta, which
                    // KnjiziIzvod would reject.
                    rez.Stavke.Add(new StavkaIzvoda
                    {
                        Datum      = datum,
                        Opis       = opis,
                        Iznos      = iznos,
                        Tip        = tip,
                        Racun      = ziroRacun,
                        Konto      = konto,
                        TipAna     = tipAna,
                        SifraAna   = sifraKomitenta,
                        NedostajeSifra = (konto.StartsWith("2110") || konto.StartsWith("4320")) && sifraKomitenta == 0,
                        KontoNepoznat  = !(await KontoPostojiUBazi(konto, conn))
                    });
                }

                // Prijedlog konta banke
                if (!string.IsNullOrWhiteSpace(ai.RacunFirme))
                    rez.PrijedlogKontaBanke = await NadjiKontoBankePoRacunu(ai.RacunFirme, conn);

                // The name-based guess runs only when the account search gave nothing, or there
                // was no company account to search by. It uses only the first line's description.
                if (string.IsNullOrWhiteSpace(rez.PrijedlogKontaBanke)
                    && !string.IsNullOrWhiteSpace(rez.Stavke.FirstOrDefault()?.Opis))
                    rez.PrijedlogKontaBanke = await PronadjiKontoBankePoNazivu(rez.Stavke[0].Opis, conn);

                // This is the only place that sets Uspjesno to true. Every early return leaves it
                // at its default.
                rez.Uspjesno = true;
                return rez;
            }
            catch (Exception ex)
            {
                rez.Uspjesno = false;
                rez.Poruka   = "Greška pri parsiranju izvoda: " + ex.Message;
                return rez;
            }
        }

        /// <summary>
        /// Posts the given lines as one order and returns its BRNAL. Every failure is reported
        /// through Poruka instead of being thrown. The inner catch rolls back the posting. The
        /// outer catch handles a failed connection or transaction start, before anything is
        /// written.
        /// </summary>
        public static async Task<RezultatKnjizenjaIzvoda> KnjiziIzvod(
            List<StavkaIzvoda> stavke, string kontoGlavneBanke,
            DateTime datumIzvoda, string brojIzvodaTekst, string racunFirme = "")
        {
            var rez = new RezultatKnjizenjaIzvoda();
            if (stavke.Count == 0) { rez.Poruka = "Nema stavki za knjiženje."; return rez; }
            if (string.IsNullOrWhiteSpace(kontoGlavneBanke)) { rez.Poruka = "Konto glavne banke nije unesen."; return rez; }

            // The bank account is trimmed once here, so the existence check, the total line and
            // the later RACUN update all use the same value.
            kontoGlavneBanke = kontoGlavneBanke.Trim();

            string cs = DbConnection.DobijConnString();
            if (string.IsNullOrWhiteSpace(cs)) { rez.Poruka = "Nema veze sa bazom — provjeri Postavke."; return rez; }

            try
            {
                using var conn = new SqlConnection(cs);
                await conn.OpenAsync();

                // PROVJERA: Da li glavni konto banke postoji u šifrarniku konta
                if (!await KontoPostojiUBazi(kontoGlavneBanke, conn))
                {
                    rez.Poruka = $"Konto banke '{kontoGlavneBanke}' ne postoji u šifrarniku konta (dbo.Konta)!";
                    return rez;
                }

                // Everything from the BRNAL number to the bank total is one unit; any throw inside
                // rolls back the header, every line and every partner created or updated on the
                // way. It is serializable, so the MAX reads below hold against a parallel posting.
                using var trans = conn.BeginTransaction(IsolationLevel.Serializable);
                try
                {
                    // A statement number that is not a whole number, or is zero, is shown as 1.
                    // Example: "abc" gives 0 and then 1, while "12" stays 12.
                    int.TryParse(brojIzvodaTekst, out int brIzvoda);
                    if (brIzvoda == 0) brIzvoda = 1;

                    // Generisemo novi broj naloga (BRNAL)
                    using var cmdBr = new SqlCommand(
                        "SELECT ISNULL(MAX(BRNAL),0)+1 FROM OpisNaloga", conn, trans);
                    // The next BRNAL is MAX+1 read inside the transaction. A posting that reads
                    // at the same moment waits or fails instead of getting the same number.
                    int brNaloga = Convert.ToInt32(await cmdBr.ExecuteScalarAsync());

                    // Kreiramo nalog u OpisNaloga
                    using var cmdNalog = new SqlCommand(
                        @"INSERT INTO OpisNaloga (BRNAL, DATUM, OPIS, TIPNAL, SYNC)
                          VALUES (@br, @dt, @op, 'IZV', 0)", conn, trans);
                    cmdNalog.Parameters.AddWithValue("@br", brNaloga);
                    cmdNalog.Parameters.AddWithValue("@dt", datumIzvoda);
                    cmdNalog.Parameters.AddWithValue("@op", "IZVOD BANKE BR. " + brIzvoda.ToString());
                    await cmdNalog.ExecuteNonQueryAsync();

                    // Lines are numbered from 1 in input order by the rbr++ calls. The bank total
                    // always takes the next number after the last item.
                    int rbr = 1;
                    decimal ukupnoDuguje = 0;
                    decimal ukupnoPotrazuje = 0;
                    // Partners created by this posting, by type, name and account, so that a second
                    // line from the same unknown partner uses the code made for the first.
                    var noviKomitenti = new Dictionary<(string, string, string), int>();

                    // Knjižimo svaku stavku
                    foreach (var s in stavke)
                    {
                        // Name and account are trimmed before use, so they match the keys stored
                        // in noviKomitenti and the values written to Komitenti.
                        string opisSaIzvoda  = (s.Opis ?? "").Trim();
                        string racunSaIzvoda = (s.Racun ?? "").Trim();
                        decimal iznos  = (decimal)s.Iznos;
                        string tip     = (s.Tip ?? "").ToUpperInvariant();
                        string konto   = (s.Konto ?? "").Trim();
                        string tipAna  = (s.TipAna  ?? "-").Trim();
                        int    ana     = s.SifraAna;

                        // ---------------------------------------------------------
                        // AUTOMATSKO UČENJE ŽIRO RAČUNA U NOVI PLAN KONTA
                        // ---------------------------------------------------------
                        if (string.IsNullOrWhiteSpace(tipAna) || tipAna == "-")
                        {
                            // 1. Ažuriraj upravo odabrani konto ako nema RACUN
                            if (!string.IsNullOrEmpty(racunSaIzvoda))
                            {
                                using var cmd = new SqlCommand("UPDATE Konta SET RACUN = @racun WHERE konto = @konto AND (RACUN IS NULL OR RACUN = '')", conn, trans);
                                cmd.Parameters.AddWithValue("@racun", racunSaIzvoda);
                                cmd.Parameters.AddWithValue("@konto", konto);
                                await cmd.ExecuteNonQueryAsync();
                            }
                        }

                        // A line with no partner code reuses a partner created earlier in this
                        // same posting when type, name and account number all match.
                        if (ana == 0 && noviKomitenti.TryGetValue((tipAna, opisSaIzvoda, racunSaIzvoda), out int vecDodan))
                            s.SifraAna = ana = vecDodan;

                        // Ako stavka nema analitiku (ana == 0), kreiramo novog komitenta
                        if (!string.IsNullOrWhiteSpace(tipAna) && tipAna != "-" && ana == 0)
                        {
                            // New partner codes are MAX(SIFRA)+1 over the whole Komitenti table,
                            // regardless of TIP, and are read inside the serializable transaction.
                            using (var cmdMax = new SqlCommand("SELECT ISNULL(MAX(SIFRA),0)+1 FROM Komitenti", conn, trans))
                            {
                                ana = Convert.ToInt32(await cmdMax.ExecuteScalarAsync());
                            }

                            // The line's own account goes into the column for its direction, and
                            // the other column gets a fixed default. Example: a non-UPLATA line on
                            // 4321 stores konto 2110 and PROTUKONTO 4321.
                            string kupciKonto = tip == "UPLATA" ? konto : "2110";
                            string dobavKonto = tip != "UPLATA" ? konto : "4320";

                            using var cmdIns = new SqlCommand(@"INSERT INTO Komitenti
                                (TIP, SIFRA, NAZ1, NAZ6, NAZ7, konto, PROTUKONTO, SIFOPST, PDVBROJ, PDV, SYNC)
                                VALUES (@tip, @sifra, @naz1, @naz6, @naz7, @konto, @protukonto, 0, '', 0, 0)", conn, trans);
                            cmdIns.Parameters.AddWithValue("@tip", tipAna);
                            cmdIns.Parameters.AddWithValue("@sifra", ana);
                            // The name is cut to the first 60 characters; shorter names are stored
                            // as they are.
                            cmdIns.Parameters.AddWithValue("@naz1", opisSaIzvoda.Length > 60 ? opisSaIzvoda.Substring(0, 60) : opisSaIzvoda);
                            cmdIns.Parameters.AddWithValue("@naz6", "");
                            cmdIns.Parameters.AddWithValue("@naz7", racunSaIzvoda); // Snima Žiro Račun
                            cmdIns.Parameters.AddWithValue("@konto", kupciKonto);
                            cmdIns.Parameters.AddWithValue("@protukonto", dobavKonto);
                            await cmdIns.ExecuteNonQueryAsync();
                            // The new code is written back into the caller's StavkaIzvoda and
                            // recorded, so later lines from the same counterparty reuse it.
                            s.SifraAna = ana;
                            noviKomitenti[(tipAna, opisSaIzvoda, racunSaIzvoda)] = ana;
                        }
                        else if (!string.IsNullOrWhiteSpace(tipAna) && tipAna != "-" && ana > 0 && !string.IsNullOrEmpty(racunSaIzvoda))
                        {
                            // ---------------------------------------------------------
                            // 2. KOMITENT POSTOJI: PROVJERI SLOBODNO MJESTO ZA RAČUN
                            // ---------------------------------------------------------
                            string trenutniNaz6 = "";
                            string trenutniNaz7 = "";

                            using (var cmdCheck = new SqlCommand("SELECT NAZ6, NAZ7 FROM Komitenti WHERE SIFRA = @sifra", conn, trans))
                            {
                                cmdCheck.Parameters.AddWithValue("@sifra", ana);
                                using var reader = await cmdCheck.ExecuteReaderAsync();
                                if (await reader.ReadAsync())
                                {
                                    trenutniNaz6 = reader["NAZ6"]?.ToString()?.Trim() ?? "";
                                    trenutniNaz7 = reader["NAZ7"]?.ToString()?.Trim() ?? "";
                                }
                            }

                            // Normalizacija i provjera da li je račun već spašen
                            string noviClean  = racunSaIzvoda.Replace("-", "").Replace(" ", "");
                            string stari6Clean = trenutniNaz6.Replace("-", "").Replace(" ", "");
                            string stari7Clean = trenutniNaz7.Replace("-", "").Replace(" ", "");

                            if (noviClean != stari6Clean && noviClean != stari7Clean)
                            {
                                string updateSql = null;
                                // NAZ7 is filled first, then NAZ6. When both already hold other
                                // numbers, the new one is not stored.
                                if (string.IsNullOrEmpty(trenutniNaz7)) updateSql = "UPDATE Komitenti SET NAZ7 = @racun WHERE SIFRA = @sifra";
                                else if (string.IsNullOrEmpty(trenutniNaz6)) updateSql = "UPDATE Komitenti SET NAZ6 = @racun WHERE SIFRA = @sifra";

                                if (updateSql != null)
                                {
                                    using var cmdUp = new SqlCommand(updateSql, conn, trans);
                                    cmdUp.Parameters.AddWithValue("@racun", racunSaIzvoda);
                                    cmdUp.Parameters.AddWithValue("@sifra", ana);
                                    await cmdUp.ExecuteNonQueryAsync();
                                }
                            }
                        }

                        // Validacija konta u šifrarniku prije knjiženja
                        if (string.IsNullOrWhiteSpace(konto))
                            throw new Exception($"Konto za stavku '{opisSaIzvoda}' je prazan!");

                        // The transaction must be passed here because SqlClient refuses to run a
                        // command without it on a connection that has a pending transaction.
                        if (!await KontoPostojiUBazi(konto, conn, trans))
                            throw new Exception($"Konto '{konto}' za stavku '{opisSaIzvoda}' ne postoji u kontnom planu!");

                        // An UPLATA puts the partner line in potrazuje and adds to the bank's
                        // duguje total; anything else does the reverse. Example: UPLATA 100 gives
                        // potrazuje 100 on the partner line and 100 added to ukupnoDuguje.
                        string opisStavke = (tip == "UPLATA" ? "Kupac: " : "Dob: ") + opisSaIzvoda;
                        decimal stavkDuguje    = tip == "UPLATA" ? 0m : iznos;
                        decimal stavkPotrazuje = tip == "UPLATA" ? iznos : 0m;

                        // Knjiženje stavke komitenta/osobe
                        await InsertGK(brNaloga, rbr++, datumIzvoda, konto, tipAna, ana,
                                       stavkDuguje, stavkPotrazuje, opisStavke, conn, trans);

                        if (tip == "UPLATA") ukupnoDuguje += iznos;
                        else                 ukupnoPotrazuje += iznos;
                    }

                    // Knjiženje zbirne sume na stvarni banku
                    if (ukupnoDuguje > 0 || ukupnoPotrazuje > 0)
                    {
                        await InsertGK(brNaloga, rbr++, datumIzvoda, kontoGlavneBanke, "-", 0,
                                       ukupnoDuguje, ukupnoPotrazuje, "Zbirno po izvodu br. " + brIzvoda.ToString(), conn, trans);
                    }

                    // Commit comes before the bank account update below, so a problem there cannot
                    // undo the posted order.
                    trans.Commit();

                    // UČENJE I SPAŠAVANJE RAČUNA BANKE U REALNI PLAN KONTA
                    if (!string.IsNullOrWhiteSpace(racunFirme))
                    {
                        // This runs outside the transaction and only fills an empty RACUN on the
                        // bank account. Any error is swallowed, and the result still reports
                        // success.
                        try
                        {
                            using var cmdLearnBank = new SqlCommand(
                                "UPDATE Konta SET RACUN = @racun WHERE konto = @konto AND (RACUN IS NULL OR RACUN = '')", conn);
                            cmdLearnBank.Parameters.AddWithValue("@racun", racunFirme.Trim());
                            cmdLearnBank.Parameters.AddWithValue("@konto", kontoGlavneBanke);
                            await cmdLearnBank.ExecuteNonQueryAsync();
                        }
                        catch { /* Tiho preskoči da ne blokiramo gotov rezultat */ }
                    }

                    rez.Uspjesno  = true;
                    rez.BrojNaloga = brNaloga;
                    return rez;
                }
                catch (Exception ex)
                {
                    // Rolling back also removes partners created and account numbers stored in
                    // this posting. BrojNaloga is not set on failure.
                    trans.Rollback();
                    rez.Poruka = "Greška prilikom knjiženja: " + ex.Message;
                    return rez;
                }
            }
            catch (Exception ex)
            {
                rez.Poruka = "Greška: " + ex.Message;
                return rez;
            }
        }

        /// <summary>
        /// Returns the partner types offered for selection, always starting with "-". When there is
        /// no connection string or a database error occurs, only the types read so far are
        /// returned.
        /// </summary>
        public static async Task<List<string>> UcitajTipoveKomitenata()
        {
            var lista = new List<string> { "-" };
            string cs = DbConnection.DobijConnString();
            if (string.IsNullOrWhiteSpace(cs)) return lista;
            try
            {
                using var conn = new SqlConnection(cs);
                await conn.OpenAsync();
                using var cmd = new SqlCommand(
                    "SELECT DISTINCT TIP FROM Komitenti WHERE TIP IS NOT NULL AND TIP <> '' ORDER BY TIP", conn);
                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    var tip = reader.GetString(0)?.Trim();
                    // Values are trimmed before the duplicate check, so a stored "-" or padded
                    // type is not listed twice.
                    if (!string.IsNullOrEmpty(tip) && !lista.Contains(tip))
                        lista.Add(tip);
                }
            }
            catch { }
            return lista;
        }

        /// <summary>
        /// Writes one GlavnaKnjiga row inside the caller's transaction. The value date is the order
        /// date.
        /// </summary>
        private static async Task InsertGK(int br, int rb, DateTime dt,
            string ko, string ta, int an, decimal du, decimal po,
            string op, SqlConnection cn, SqlTransaction tr)
        {
            using var cmd = new SqlCommand(
                @"INSERT INTO GlavnaKnjiga
                (brnal, rbr, datnal, konto, TipAnalitike, analitika, duguje, potrazuje, brojdok, opis, valuta)
                VALUES (@br, @rb, @dt, @ko, @ta, @an, @du, @po, @dok, @op, @dt)", cn, tr);
            cmd.Parameters.AddWithValue("@br",  br);
            cmd.Parameters.AddWithValue("@rb",  rb);
            cmd.Parameters.AddWithValue("@dt",  dt);
            cmd.Parameters.AddWithValue("@ko",  ko);
            cmd.Parameters.AddWithValue("@ta",  ta);
            cmd.Parameters.AddWithValue("@an",  an);
            cmd.Parameters.AddWithValue("@du",  du);
            cmd.Parameters.AddWithValue("@po",  po);
            // The document number is derived from the order number. Example: BRNAL 57 gives
            // "IZV-57".
            cmd.Parameters.AddWithValue("@dok", "IZV-" + br.ToString());
            // Descriptions longer than 40 characters are cut to their first 40.
            cmd.Parameters.AddWithValue("@op",  op.Length > 40 ? op.Substring(0, 40) : op);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Finds a partner whose NAZ6 or NAZ7 equals the statement account once spaces and dashes
        /// are removed on both sides. It returns an empty table, never null, when the account is
        /// blank or nothing matches.
        /// </summary>
        private static async Task<DataTable> PronadjiKomitentaPrekoRacuna(string ziroRacunSaIzvoda, SqlConnection conn)
        {
            var dt = new DataTable();
            if (string.IsNullOrWhiteSpace(ziroRacunSaIzvoda)) return dt;

            // Example: "1234-5678 90" becomes "1234567890" and is compared with the stored values
            // cleaned the same way in SQL.
            string cistRacun = ziroRacunSaIzvoda.Replace("-", "").Replace(" ", "").Trim();

            using var cmd = new SqlCommand(@"
                SELECT TOP 1 SIFRA, TIP, konto, PROTUKONTO FROM Komitenti
                WHERE REPLACE(REPLACE(NAZ6, '-', ''), ' ', '') = @racun
                   OR REPLACE(REPLACE(NAZ7, '-', ''), ' ', '') = @racun", conn);
            cmd.Parameters.AddWithValue("@racun", cistRacun);
            using var r = await cmd.ExecuteReaderAsync();
            dt.Load(r);
            return dt;
        }

        /// <summary>
        /// Tries an exact, unnormalized match on NAZ6 or NAZ7 first. Only if that finds nothing
        /// does it search partner names containing the description. A name match also saves the
        /// statement account on that partner, outside any transaction.
        /// </summary>
        private static async Task<DataTable> PronadjiIliNauciKomitenta(string naziv, string racun, SqlConnection conn)
        {
            var dt = new DataTable();

            // Prvo pokušaj tačno po računu u oba polja
            if (!string.IsNullOrEmpty(racun))
            {
                using (var cmdRacun = new SqlCommand("SELECT SIFRA, konto, PROTUKONTO, NAZ6, NAZ7 FROM Komitenti WHERE NAZ6 = @r OR NAZ7 = @r", conn))
                {
                    cmdRacun.Parameters.AddWithValue("@r", racun);
                    using var daR = new SqlDataAdapter(cmdRacun);
                    daR.Fill(dt);
                    if (dt.Rows.Count > 0) return dt;
                }
            }

            // Pa po nazivu
            using var cmdNaziv = new SqlCommand("SELECT SIFRA, konto, PROTUKONTO, NAZ6, NAZ7 FROM Komitenti WHERE NAZ1 LIKE @n", conn);
            // The description is matched as a substring of NAZ1. Example: "Alfa servis" becomes
            // the pattern "%Alfa servis%".
            cmdNaziv.Parameters.AddWithValue("@n", "%" + naziv + "%");
            // Only rows are cleared; the columns from the first query stay. Both queries select
            // the same columns, so the schema still fits.
            dt.Clear();
            using var daN = new SqlDataAdapter(cmdNaziv);
            daN.Fill(dt);

            // UČENJE: Ako nađemo po imenu, spasimo IBAN
            if (dt.Rows.Count > 0 && !string.IsNullOrEmpty(racun))
            {
                int sifra = (int)dt.Rows[0]["SIFRA"];
                // The account goes into NAZ6 when it is empty; otherwise it is written into NAZ7.
                // Only the first matching partner is updated.
                string updateCol = string.IsNullOrEmpty(dt.Rows[0]["NAZ6"].ToString()) ? "NAZ6" : "NAZ7";
                using var upCmd = new SqlCommand($"UPDATE Komitenti SET {updateCol} = @r WHERE SIFRA = @s", conn);
                upCmd.Parameters.AddWithValue("@r", racun);
                upCmd.Parameters.AddWithValue("@s", sifra);
                await upCmd.ExecuteNonQueryAsync();
            }

            return dt;
        }

        /// <summary>
        /// Looks up the bank's ledger account by the company account number, with spaces and dashes
        /// ignored on both sides. It returns null when the number is blank, nothing matches, or the
        /// query fails.
        /// </summary>
        private static async Task<string> NadjiKontoBankePoRacunu(string racunFirme, SqlConnection conn)
        {
            string ciljaniRacun = (racunFirme ?? "").Replace("-", "").Replace(" ", "").Trim();
            if (string.IsNullOrWhiteSpace(ciljaniRacun)) return null;

            try
            {
                using var cmd = new SqlCommand(
                    "SELECT TOP 1 konto FROM Konta WHERE REPLACE(REPLACE(RACUN, '-', ''), ' ', '') = @racun", conn);
                cmd.Parameters.AddWithValue("@racun", ciljaniRacun);
                return (await cmd.ExecuteScalarAsync())?.ToString();
            }
            catch { return null; }
        }

        private static async Task<string> PronadjiKontoBankePoNazivu(string nazivIzvoda, SqlConnection conn)
        {
            try
            {
                // Only the first space-separated word is searched. Example: "Alfa servis" searches
                // NAZIV for "%Alfa%".
                string prvaRijec = nazivIzvoda.Split(' ').FirstOrDefault() ?? nazivIzvoda;
                using var cmd = new SqlCommand(
                    "SELECT TOP 1 konto FROM Konta WHERE NAZIV LIKE @naziv AND konto LIKE '20%' AND ZaKontiranje = 1", conn);
                cmd.Parameters.AddWithValue("@naziv", "%" + prvaRijec + "%");
                return (await cmd.ExecuteScalarAsync())?.ToString();
            }
            catch { return null; }
        }

        /// <summary>
        /// Provjerava da li konto postoji u šifrarniku dbo.Konta.
        /// Ovo sprječava INSERT u GlavnaKnjiga sa nepostojećim kontom,
        /// jer bi FK constraint to odbio bez jasne poruke.
        /// </summary>
        private static async Task<bool> KontoPostojiUBazi(string konto, SqlConnection conn, SqlTransaction trans = null)
        {
            // Both the stored and the given account are trimmed, so padded values still match. A
            // null account is searched as an empty string.
            using var cmd = new SqlCommand(
                "SELECT COUNT(*) FROM Konta WHERE RTRIM(LTRIM(konto)) = @konto", conn, trans);
            cmd.Parameters.AddWithValue("@konto", (konto ?? "").Trim());
            return Convert.ToInt32(await cmd.ExecuteScalarAsync()) > 0;
        }
    }
}
