/*
 * Turns an AI-read expense invoice into a cash-book posting in two steps. PripremiPregled builds
 * an editable preview: it looks the supplier up in Komitenti and gives each line an expense
 * account by keyword. SnimiPregled then writes that preview to BlagajnaDokument and
 * BlagajnaKartica. The keyword table AiKontoMapiranje is created and seeded on demand by
 * UcitajKontaMapiranja, and DodajKontoMapiranje appends rows to it. Each public method opens its
 * own connection from DbConnection.DobijConnString and reports failure through its return value,
 * not by throwing, with account 5508 as the fallback whenever no keyword matches.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;

namespace AiObrada;

/// <summary>
/// Logika za AI Obrada Troškova: pregled + knjiženje.
/// Snima u BlagajnaDokument/BlagajnaKartica sa TIPBLAG='F', BLAGID=0, TIPDOK=41.
/// </summary>
public static class TroskovKnjizenjeService
{
    #region Konta mapiranja

    /// <summary>
    /// Returns every keyword-to-account row ordered by Konto, first creating and seeding the table
    /// if it is absent or empty. Any error yields the list gathered so far, possibly empty, and
    /// with an empty list OdrediKontoTroska sends every item to 5508.
    /// </summary>
    public static async Task<List<StavkaKontaMapiranja>> UcitajKontaMapiranja()
    {
        var lista = new List<StavkaKontaMapiranja>();
        var connStr = DbConnection.DobijConnString();
        // With no connection string the caller gets an empty list, not an error.
        if (string.IsNullOrWhiteSpace(connStr)) return lista;

        try
        {
            using var conn = new SqlConnection(connStr);
            await conn.OpenAsync();

            // Provjeri da li tabela postoji, kreiraj ako ne postoji
            using (var cmdCheck = new SqlCommand("SELECT CASE WHEN EXISTS (SELECT * FROM sysobjects WHERE name='AiKontoMapiranje' AND xtype='U') THEN 1 ELSE 0 END", conn))
            {
                // The check query returns 1 or 0, so the scalar is never null here.
                if (Convert.ToInt32(await cmdCheck.ExecuteScalarAsync()) != 1)
                {
                    using var cmdCreate = new SqlCommand(
                        "CREATE TABLE AiKontoMapiranje (ID INT IDENTITY PRIMARY KEY, KljucnaRijec NVARCHAR(100), Konto NVARCHAR(20), Opis NVARCHAR(200))", 
                        conn);
                    await cmdCreate.ExecuteNonQueryAsync();

                    // Ubaci podrazumijevana konta troškova
                    await UbaciPodrazumijevanaKonta(conn);
                }
                else
                {
                    // Provjeri da li ima konta, dodaj ako ne postoje
                    using (var cmdCount = new SqlCommand("SELECT COUNT(*) FROM AiKontoMapiranje", conn))
                    {
                        // Reseeding also happens after a user has deleted every row, so an emptied
                        // table refills with the default accounts on the next load.
                        if (Convert.ToInt32(await cmdCount.ExecuteScalarAsync()) == 0)
                        {
                            await UbaciPodrazumijevanaKonta(conn);
                        }
                    }
                }
            }

            // The Konto ordering decides which keyword wins when several match, because
            // OdrediKontoTroska returns the first hit.
            using var cmd = new SqlCommand("SELECT ID, KljucnaRijec, Konto, Opis FROM AiKontoMapiranje ORDER BY Konto", conn);
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // NULL columns become empty strings, and OdrediKontoTroska skips rows whose
                // keyword is empty.
                lista.Add(new StavkaKontaMapiranja
                {
                    Id = Convert.ToInt32(reader.GetValue(0)),
                    KljucnaRijec = reader.IsDBNull(1) ? "" : reader.GetString(1),
                    Konto = reader.IsDBNull(2) ? "" : reader.GetString(2),
                    Opis = reader.IsDBNull(3) ? "" : reader.GetString(3)
                });
            }
        }
        catch 
        {
            // Greška pri čitanju — samo vrati praznu listu, bez exceptiona
        }
        return lista;
    }

    /// <summary>
    /// Inserts the default keyword rows one command at a time on the caller's open connection, with
    /// no transaction, so a failure partway leaves the rows inserted before it.
    /// </summary>
    private static async Task UbaciPodrazumijevanaKonta(SqlConnection conn)
    {
        // Keywords are matched case-insensitively as substrings. For example, a category "Gorivo"
        // contains "gorivo" and maps to 5514, while "TELEFON_INTERNET" matches only text
        // containing that exact underscored form.
        var konta = new[]
        {
            ("STRUJA", "5511", "Utrošak električne energije"),
            ("VODA", "5512", "Utrošak vode"),
            ("TELEFON_INTERNET", "5513", "Telefon i internet"),
            ("GORIVO", "5514", "Gorivo za vozila"),
            ("ZAKUPNINA", "5515", "Zakup poslovnog prostora"),
            ("KOMUNALIJE", "5516", "Komunalne usluge"),
            ("KNJIGOVODSTVO", "5517", "Knjigovodstvene usluge"),
            ("OSIGURANJE", "5518", "Osiguranje"),
            ("ODRZAVANJE", "5519", "Održavanje opreme/prostora"),
            ("USLUGE", "5520", "Ostale usluge trećih lica"),
            ("OSTALO", "5508", "Ostali nespomenuti troškovi"),
        };

        foreach (var k in konta)
        {
            using var cmd = new SqlCommand(
                "INSERT INTO AiKontoMapiranje (KljucnaRijec, Konto, Opis) VALUES (@k, @ko, @o)", conn);
            cmd.Parameters.AddWithValue("@k", k.Item1);
            cmd.Parameters.AddWithValue("@ko", k.Item2);
            cmd.Parameters.AddWithValue("@o", k.Item3);
            await cmd.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Adds one mapping row and returns true on success, or false when there is no connection
    /// string or the insert throws. Duplicate keywords are not checked, so a repeated keyword adds
    /// another row and the first one in Konto order wins during matching.
    /// </summary>
    public static async Task<bool> DodajKontoMapiranje(string kljucnaRijec, string konto, string opis)
    {
        var connStr = DbConnection.DobijConnString();
        if (string.IsNullOrWhiteSpace(connStr)) return false;
        try
        {
            using var conn = new SqlConnection(connStr);
            await conn.OpenAsync();
            using var cmd = new SqlCommand(
                "INSERT INTO AiKontoMapiranje (KljucnaRijec, Konto, Opis) VALUES (@k, @ko, @o)", conn);
            cmd.Parameters.AddWithValue("@k", kljucnaRijec);
            cmd.Parameters.AddWithValue("@ko", konto);
            cmd.Parameters.AddWithValue("@o", opis);
            await cmd.ExecuteNonQueryAsync();
            return true;
        }
        catch 
        {
            return false;
        }
    }

    #endregion

    #region Pregled i knjiženje

    /// <summary>
    /// Builds the preview without writing anything. It resolves the supplier, then maps each AI
    /// item to an account, trying the category first and the description second.
    /// </summary>
    public static async Task<PregledTroska> PripremiPregled(AiTroskovRezultat ai)
    {
        var pregled = new PregledTroska();
        // An unsuccessful AI result passes its own message through, and the preview is returned
        // before any database access.
        if (!ai.Uspjeh) { pregled.Poruka = ai.Poruka; return pregled; }
        if (ai.Dobavljac == null) { pregled.Poruka = "AI odgovor nema podatke o dobavljaču."; return pregled; }

        // 1) Dobavljač
        var connStr = DbConnection.DobijConnString();
        if (string.IsNullOrWhiteSpace(connStr)) { pregled.Poruka = "Nema veze sa bazom — provjeri Postavke (Finans/MultiFin server)."; return pregled; }

        // A blank supplier name is replaced so the later name search and the insert always have
        // text. The invoice date is written as dd.MM.yyyy, with '.' as a literal separator, which
        // is a format SnimiPregled parses back.
        var dobavljac = new PregledDobavljaca
        {
            Naziv = string.IsNullOrWhiteSpace(ai.Dobavljac.Naziv) ? "Nepoznato" : ai.Dobavljac.Naziv,
            Jib = ai.Dobavljac.Idb,
            PdvBroj = ai.Dobavljac.Pdv,
            Adresa = ai.Dobavljac.Adresa,
            BrojRacuna = ai.Faktura?.Broj ?? "",
            DatumRacuna = ai.Faktura?.Datum?.ToString("dd.MM.yyyy") ?? ""
        };

        try
        {
            using var conn = new SqlConnection(connStr);
            await conn.OpenAsync();

            // Provjeri da li dobavljač postoji u bazi
            int sifraKomitenta = await NadjiKomitenta(conn, dobavljac.Jib, dobavljac.PdvBroj, dobavljac.Naziv);
            // NadjiKomitenta returns 0 for "not found". In that case PostojiUBazi stays unset and
            // SnimiPregled will insert a new supplier.
            if (sifraKomitenta != 0)
            {
                dobavljac.PostojiUBazi = true;
                dobavljac.SifraKomitenta = sifraKomitenta;
            }

            pregled.Dobavljac = dobavljac;

            // 2) Mapiranje stavki u konta
            var konta = await UcitajKontaMapiranja();

            foreach (var stavka in ai.Stavke)
            {
                var konto = OdrediKontoTroska(stavka.Kategorija, konta);
                // A category that yields 5508 gets a second chance through the item description.
                // For example, category "ostalo" with description "Račun za struju" ends at 5511.
                if (konto == "5508")
                    konto = OdrediKontoTroska(stavka.Opis, konta);

                // Amounts are rounded to two decimals. KontoAutomatski is false for 5508 even when
                // an explicit OSTALO keyword produced it.
                pregled.Stavke.Add(new StavkaTroska
                {
                    Opis = stavka.Opis,
                    Iznos = Math.Round(stavka.IznosSaPdv, 2),
                    Konto = konto,
                    KontoAutomatski = konto != "5508"
                });
            }

            // Ako nema stavki, napravi jednu od ukupnog iznosa
            if (pregled.Stavke.Count == 0 && ai.Faktura != null && ai.Faktura.UkupnoSaPdv > 0)
            {
                // The fallback single item uses the invoice total unrounded and always needs a
                // manual account check.
                pregled.Stavke.Add(new StavkaTroska
                {
                    Opis = "Trošak — faktura " + ai.Faktura.Broj,
                    Iznos = ai.Faktura.UkupnoSaPdv,
                    Konto = "5508",
                    KontoAutomatski = false
                });
            }

            pregled.Uspjesno = true;
            return pregled;
        }
        catch (Exception ex)
        {
            pregled.Uspjesno = false;
            pregled.Poruka = "Greška pri pripremi pregleda: " + ex.Message;
            return pregled;
        }
    }

    /// <summary>
    /// Posts a preview in up to two transactions. A missing supplier is inserted and committed
    /// first, then the document header and its lines are written together. Because the supplier
    /// commit comes before the document transaction, a failure in the second step leaves the new
    /// supplier in Komitenti. Errors are returned in Poruka, not thrown.
    /// </summary>
    public static async Task<RezultatKnjizenja> SnimiPregled(PregledTroska pregled, DateTime datumKnjizenja)
    {
        var rez = new RezultatKnjizenja();
        var connStr = DbConnection.DobijConnString();
        if (string.IsNullOrWhiteSpace(connStr)) { rez.Poruka = "Nema veze sa bazom — provjeri Postavke."; return rez; }
        // A preview with no items is rejected before any connection is opened.
        if (pregled.Stavke.Count == 0) { rez.Poruka = "Nema stavki za knjiženje."; return rez; }

        try
        {
            using var conn = new SqlConnection(connStr);
            await conn.OpenAsync();

            // For an existing supplier this is the code found by NadjiKomitenta. For a new one it
            // is overwritten below.
            int sifraKomitenta = pregled.Dobavljac.SifraKomitenta;

            // 1) Ako dobavljač ne postoji — dodaj novog
            if (!pregled.Dobavljac.PostojiUBazi)
            {
                // Serializable isolation keeps the range read by MAX(SIFRA) locked until commit,
                // so two postings cannot both take the same next code.
                using var transK = conn.BeginTransaction(System.Data.IsolationLevel.Serializable);
                try
                {
                    // The next SIFRA is taken as MAX + 1 among TIP 'K' rows. The transaction is
                    // serializable, so like the document number it is held against a parallel
                    // insert.
                    using (var cmdMaxK = new SqlCommand(
                        "SELECT ISNULL(MAX(SIFRA), 0) + 1 FROM Komitenti WHERE TIP='K'", conn, transK))
                    {
                        sifraKomitenta = Convert.ToInt32(await cmdMaxK.ExecuteScalarAsync());
                    }

                    // The stored columns follow NadjiKomitenta's lookups: NAZ3 holds the VAT
                    // number and PDVBROJ holds the JIB. A supplier added here is therefore found
                    // by the same fields on the next invoice.
                    using (var cmdK = new SqlCommand(@"INSERT INTO Komitenti
                            (TIP, SIFRA, NAZ1, NAZ3, NAZ4, konto, SIFOPST, PDVBROJ, PROTUKONTO, PDV, SYNC)
                            VALUES ('K', @s, @n1, @n3, @n4, '2110', 0, @jib, '4320', 1, 0)", conn, transK))
                    {
                        cmdK.Parameters.AddWithValue("@s", sifraKomitenta);
                        cmdK.Parameters.AddWithValue("@n1", pregled.Dobavljac.Naziv);
                        cmdK.Parameters.AddWithValue("@n3", pregled.Dobavljac.PdvBroj);
                        cmdK.Parameters.AddWithValue("@n4", pregled.Dobavljac.Adresa);
                        cmdK.Parameters.AddWithValue("@jib", pregled.Dobavljac.Jib);
                        await cmdK.ExecuteNonQueryAsync();
                    }

                    // Each new supplier also gets one placeholder vehicle row keyed by the same
                    // code, inside the same transaction.
                    using (var cmdKV = new SqlCommand(
                        "INSERT INTO komitentivozila (TIPKOM, SIFKOM, SIFRA, TIP, REGOZNAKA, SYNC) VALUES ('K', @s, 0, '-', 'NEPOZNATO', 0)", conn, transK))
                    {
                        cmdKV.Parameters.AddWithValue("@s", sifraKomitenta);
                        await cmdKV.ExecuteNonQueryAsync();
                    }

                    // After this commit the supplier row persists even if the document posting
                    // below fails.
                    transK.Commit();
                    rez.Log.AppendLine($"Dodan novi dobavljač: {pregled.Dobavljac.Naziv} pod šifrom {sifraKomitenta}");
                }
                catch { transK.Rollback(); throw; }
            }
            else
            {
                rez.Log.AppendLine($"Dobavljač: {pregled.Dobavljac.Naziv} (šifra: {sifraKomitenta})");
            }

            // 2) Blagajna dokument
            using var trans = conn.BeginTransaction();
            try
            {
                int brDok;
                // UPDLOCK with HOLDLOCK keeps the key range locked until commit, so concurrent
                // postings to the F/0/41 series get distinct consecutive numbers. For example, an
                // existing maximum of 17 gives 18, and an empty series gives 1.
                using (var cmdMax = new SqlCommand(
                    "SELECT ISNULL(MAX(BRDOK), 0) + 1 FROM BlagajnaDokument WITH (UPDLOCK, HOLDLOCK) WHERE TIPBLAG=@TIPBLAG AND BLAGID=@BLAGID AND TIPDOK=@TIPDOK", 
                    conn, trans))
                {
                    cmdMax.Parameters.AddWithValue("@TIPBLAG", "F");
                    cmdMax.Parameters.AddWithValue("@BLAGID", 0);
                    cmdMax.Parameters.AddWithValue("@TIPDOK", 41);
                    brDok = Convert.ToInt32(await cmdMax.ExecuteScalarAsync());
                }

                // POZIV — datum pozivanja iz fakture
                // The preview stores DatumRacuna as dd.MM.yyyy. The other formats also accept
                // day-first dates with a trailing dot or without leading zeros. On a parse failure
                // the out value stays default, which is caught on the next line and replaced by
                // the posting date.
                DateTime.TryParseExact(pregled.Dobavljac.DatumRacuna, 
                    new[] { "dd.MM.yyyy.", "dd.MM.yyyy", "d.M.yyyy.", "d.M.yyyy" }, 
                    System.Globalization.CultureInfo.InvariantCulture, 
                    System.Globalization.DateTimeStyles.None, out DateTime datumPoziva);
                // If DatumRacuna was empty or matched none of the formats, DATUMPOZ falls back to
                // the posting date.
                if (datumPoziva == default) datumPoziva = datumKnjizenja;

                // Opis dokumenta — iz prve stavke ili opis fakture
                string opisDok = pregled.Stavke.Count > 0 ? pregled.Stavke[0].Opis : "Trošak po računu";

                // The header is stored as posted with VAT. KOMITID is the supplier code resolved
                // or created above, and POZIV carries the invoice number.
                using (var cmdHdr = new SqlCommand(
                    @"INSERT INTO BlagajnaDokument
                        (TIPBLAG, BLAGID, TIPDOK, BRDOK, TIPKOM, KOMITID, DATUM, OPIS, POZIV, DATUMPOZ, NAPOMENA, KNJIZENO, BRNAL, PDV, FISKAL, PLACANJE)
                        VALUES (@TIPBLAG, @BLAGID, @TIPDOK, @BRDOK, 'K', @KOMITID, @DATUM, @OPIS, @POZIV, @DATUMPOZ, '', 1, NULL, 1, 0, 7)", 
                    conn, trans))
                {
                    cmdHdr.Parameters.AddWithValue("@TIPBLAG", "F");
                    cmdHdr.Parameters.AddWithValue("@BLAGID", 0);
                    cmdHdr.Parameters.AddWithValue("@TIPDOK", 41);
                    cmdHdr.Parameters.AddWithValue("@BRDOK", brDok);
                    cmdHdr.Parameters.AddWithValue("@KOMITID", sifraKomitenta);
                    cmdHdr.Parameters.AddWithValue("@DATUM", datumKnjizenja);
                    // OPIS is cut to its first 50 characters. Item descriptions below are cut the
                    // same way.
                    cmdHdr.Parameters.AddWithValue("@OPIS", opisDok.Length > 50 ? opisDok.Substring(0, 50) : opisDok);
                    cmdHdr.Parameters.AddWithValue("@POZIV", pregled.Dobavljac.BrojRacuna);
                    cmdHdr.Parameters.AddWithValue("@DATUMPOZ", datumPoziva);
                    await cmdHdr.ExecuteNonQueryAsync();
                }

                // 3) Blagajna kartica — svakom stavkom se računa trošak sa odgovarajućim kontom
                int rbr = 1;
                foreach (var stavka in pregled.Stavke)
                {
                    // An item left without an account aborts the whole document. The throw rolls
                    // back the header and any lines already written.
                    if (string.IsNullOrWhiteSpace(stavka.Konto))
                        throw new Exception("Konto za stavku '" + stavka.Opis + "' je prazan!");

                    using (var cmdKar = new SqlCommand(
                        @"INSERT INTO BlagajnaKartica
                            (TIPBLAG, BLAGID, TIPDOK, BRDOK, RBR, IZNOS, MULT, OPIS, RATA, VRRATA, ODBIT, Konto, KontoNeo, neop, TIPKOM, SIFKOM)
                            VALUES (@TIPBLAG, @BLAGID, @TIPDOK, @BRDOK, @RBR, @IZNOS, 1, @OPIS, 0, 0, 100, @KONTO, NULL, 0, NULL, NULL)", 
                        conn, trans))
                    {
                        cmdKar.Parameters.AddWithValue("@TIPBLAG", "F");
                        cmdKar.Parameters.AddWithValue("@BLAGID", 0);
                        cmdKar.Parameters.AddWithValue("@TIPDOK", 41);
                        cmdKar.Parameters.AddWithValue("@BRDOK", brDok);
                        cmdKar.Parameters.AddWithValue("@RBR", rbr++);
                        // Each line stores the item amount with MULT fixed at 1. The header has no
                        // total column of its own.
                        cmdKar.Parameters.AddWithValue("@IZNOS", stavka.Iznos);
                        cmdKar.Parameters.AddWithValue("@OPIS", stavka.Opis.Length > 50 ? stavka.Opis.Substring(0, 50) : stavka.Opis);
                        cmdKar.Parameters.AddWithValue("@KONTO", stavka.Konto);
                        await cmdKar.ExecuteNonQueryAsync();
                    }
                }

                // The number is reported only after commit, so a failed posting never returns a
                // BRDOK.
                trans.Commit();

                rez.NoviBrojDokumenta = brDok;
                rez.Log.AppendLine($"Račun troška knjižen. BRDOK: {brDok}");
                rez.Uspjesno = true;
                return rez;
            }
            catch { trans.Rollback(); throw; }
        }
        catch (Exception ex)
        {
            rez.Uspjesno = false;
            rez.Poruka = "Greška pri knjiženju troška: " + ex.Message;
            return rez;
        }
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Lower-cases both sides and returns the account of the first mapping whose non-empty keyword
    /// occurs inside the text, or 5508 when none does or the matched row has a blank account. Null
    /// text behaves as empty and so returns 5508.
    /// </summary>
    private static string OdrediKontoTroska(string opis, List<StavkaKontaMapiranja> konta)
    {
        opis = (opis ?? "").ToLowerInvariant();
        foreach (var k in konta)
        {
            var key = (k.KljucnaRijec ?? "").ToLowerInvariant();
            if (!string.IsNullOrEmpty(key) && opis.Contains(key))
                return string.IsNullOrWhiteSpace(k.Konto) ? "5508" : k.Konto;
        }
        return "5508";
    }

    /// <summary>
    /// Looks for an existing supplier of type K by VAT number in NAZ3, then by JIB in PDVBROJ, then
    /// by name contained in NAZ1. It stops at the first hit and returns 0 when every search misses
    /// or every input is blank.
    /// </summary>
    private static async Task<int> NadjiKomitenta(SqlConnection conn, string jib, string pdv, string naziv)
    {
        if (!string.IsNullOrWhiteSpace(pdv))
        {
            using var cmd = new SqlCommand("SELECT TOP 1 SIFRA FROM Komitenti WHERE TIP='K' AND NAZ3 = @p", conn);
            cmd.Parameters.AddWithValue("@p", pdv);
            var res = await cmd.ExecuteScalarAsync();
            if (res != null) return Convert.ToInt32(res);
        }
        if (!string.IsNullOrWhiteSpace(jib))
        {
            using var cmd = new SqlCommand("SELECT TOP 1 SIFRA FROM Komitenti WHERE TIP='K' AND PDVBROJ = @j", conn);
            cmd.Parameters.AddWithValue("@j", jib);
            var res = await cmd.ExecuteScalarAsync();
            if (res != null) return Convert.ToInt32(res);
        }
        if (!string.IsNullOrWhiteSpace(naziv))
        {
            // The name search is a substring LIKE, so a short name can match a longer, different
            // supplier name. TOP 1 without ORDER BY leaves the choice among several matches to the
            // server.
            using var cmd = new SqlCommand("SELECT TOP 1 SIFRA FROM Komitenti WHERE TIP='K' AND NAZ1 LIKE @n", conn);
            cmd.Parameters.AddWithValue("@n", "%" + naziv + "%");
            var res = await cmd.ExecuteScalarAsync();
            if (res != null) return Convert.ToInt32(res);
        }
        return 0;
    }

    #endregion
}
