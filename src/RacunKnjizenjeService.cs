/*
 * Posts a supplier invoice read by AiClient as a type-21 goods receipt in the SQL Server database,
 * in two phases. PripremiPregled only reads: it matches the supplier in Komitenti and each line in
 * Robe, and returns a preview carrying the found codes and PostojiUBazi flags. SnimiPregled takes
 * a preview plus ParametriKnjizenja, inserts a missing supplier and missing articles, and updates
 * purchase prices. It then calls KnjiziRobniUlaz to write the document header and lines in one
 * transaction. The codes and flags set in the first phase decide what the second phase inserts.
 * Both phases read the connection string from DbConnection and report errors through the returned
 * object.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using System.Globalization;

namespace AiObrada
{
    public static class RacunKnjizenjeService
    {
        // Faza 1: Priprema pregleda (Pretraga dobavljača i robe u MSSQL bazi bez upisa)
        public static async Task<PregledKalkulacije> PripremiPregled(AiRezultat ai)
        {
            // Each early return leaves Uspjesno unset and puts the reason in Poruka.
            var pr = new PregledKalkulacije();
            if (!ai.Uspjeh)
            {
                pr.Poruka = ai.Poruka;
                return pr;
            }

            // Without supplier data there is nothing to match, so no database work is done.
            if (ai.Dobavljac == null)
            {
                pr.Poruka = "AI odgovor nema podatke o dobavljaču.";
                return pr;
            }

            // An empty connection string stops the method before any connection is attempted.
            string connString = DbConnection.DobijConnString();
            if (string.IsNullOrWhiteSpace(connString))
            {
                pr.Poruka = "Nema veze sa bazom — provjeri Postavke (Finans/MultiFin server).";
                return pr;
            }

            try
            {
                using (SqlConnection conn = new SqlConnection(connString))
                {
                    // One open connection serves the supplier lookup and every line lookup.
                    await conn.OpenAsync();

                    // Pretraga dobavljača po PDV broju ili JIB-u
                    PregledDobavljaca pd = new PregledDobavljaca
                    {
                        Naziv = string.IsNullOrWhiteSpace(ai.Dobavljac.Naziv) ? "Nepoznato" : ai.Dobavljac.Naziv,
                        Jib = ai.Dobavljac.Idb,
                        PdvBroj = ai.Dobavljac.Pdv,
                        Adresa = ai.Dobavljac.Adresa,
                        BrojRacuna = ai.Faktura?.Broj ?? "",
                        DatumRacuna = ai.Faktura?.Datum?.ToString("dd.MM.yyyy") ?? ""
                    };

                    // Matches a type K row whose PDVBROJ or NAZ3 equals or contains either the ID
                    // number or the VAT number. Each condition is skipped for an empty value, so
                    // when both are empty no row can match and the supplier is treated as new. TOP
                    // 1 has no ORDER BY, so when several rows match, the server picks which one is
                    // returned.
                    using (SqlCommand cmdKomitent = new SqlCommand(@"SELECT TOP 1 SIFRA FROM Komitenti
                    WHERE TIP='K'
                    AND (
                        (PDVBROJ = @jib AND @jib <> '')
                        OR (PDVBROJ = @pdv AND @pdv <> '')
                        OR (NAZ3 = @pdv AND @pdv <> '')
                        OR (NAZ3 = @jib AND @jib <> '')
                        OR (@jib <> '' AND NAZ3 LIKE '%' + @jib + '%')
                        OR (@pdv <> '' AND NAZ3 LIKE '%' + @pdv + '%')
                        OR (@jib <> '' AND PDVBROJ LIKE '%' + @jib + '%')
                        OR (@pdv <> '' AND PDVBROJ LIKE '%' + @pdv + '%')
                    )", conn))
                    {
                        cmdKomitent.Parameters.AddWithValue("@jib", pd.Jib);
                        cmdKomitent.Parameters.AddWithValue("@pdv", pd.PdvBroj);
                        object result = await cmdKomitent.ExecuteScalarAsync();

                        // ExecuteScalar gives null when no row matched. In that case PostojiUBazi
                        // stays false and SifraKomitenta is not set here, so SnimiPregled will
                        // insert the supplier.
                        if (result != null)
                        {
                            pd.PostojiUBazi = true;
                            pd.SifraKomitenta = Convert.ToInt32(result);
                        }
                    }

                    pr.Dobavljac = pd;

                    // Pretraga artikala po barkodu ili nazivu
                    foreach (var st in ai.Stavke)
                    {
                        // AI amounts are decimals and are converted to double for the preview. The
                        // purchase price comes from CijenaZaKalkulaciju, and the discount is a
                        // percentage.
                        PregledStavke ps = new PregledStavke
                        {
                            Barkod = st.Barkod,
                            Naziv = st.Naziv,
                            Kolicina = (double)st.Kolicina,
                            Nc = (double)st.CijenaZaKalkulaciju,
                            Jmj = st.Jm,
                            Rabat = (double)st.RabatProcenat
                        };

                        // 0 is the not-found marker through both lookups and for PostojiUBazi
                        // below.
                        int sifraRobe = 0;
                        // The exact barcode match is tried first, and only for a non-blank
                        // barcode.
                        if (!string.IsNullOrWhiteSpace(ps.Barkod))
                        {
                            using (SqlCommand cmdRoba = new SqlCommand("SELECT SIFROB FROM Robe WHERE BARKOD=@bar", conn))
                            {
                                cmdRoba.Parameters.AddWithValue("@bar", ps.Barkod);
                                object res = await cmdRoba.ExecuteScalarAsync();
                                if (res != null) sifraRobe = Convert.ToInt32(res);
                            }
                        }

                        // The name fallback runs only when the barcode found nothing and the name
                        // has at least five characters. It matches a prefix of up to 30
                        // characters: a 42-character name uses its first 30 characters plus %, and
                        // a 12-character name uses the whole name plus %. The first row returned
                        // wins.
                        if (sifraRobe == 0 && ps.Naziv.Length >= 5)
                        {
                            string nazFilter = ps.Naziv.Substring(0, Math.Min(30, ps.Naziv.Length)) + "%";
                            using (SqlCommand cmdRoba = new SqlCommand("SELECT TOP 1 SIFROB FROM Robe WHERE NAZIV LIKE @naz", conn))
                            {
                                cmdRoba.Parameters.AddWithValue("@naz", nazFilter);
                                object res = await cmdRoba.ExecuteScalarAsync();
                                if (res != null) sifraRobe = Convert.ToInt32(res);
                            }
                        }

                        ps.PostojiUBazi = sifraRobe != 0;
                        ps.SifraRobe = sifraRobe;
                        // The estimated price starts out equal to the purchase price.
                        ps.OrijentacionaCijena = ps.Nc;
                        pr.Stavke.Add(ps);
                    }

                    pr.Uspjesno = true;
                    return pr;
                }
            }
            catch (Exception ex)
            {
                // Any database error, including a failed connection, is reported through Poruka
                // instead of being thrown.
                pr.Uspjesno = false;
                pr.Poruka = "Greška pri pripremi pregleda: " + ex.Message;
                return pr;
            }
        }

        // Faza 2: Snimanje i zbirno knjiženje kalkulacije
        public static async Task<RezultatKnjizenja> SnimiPregled(PregledKalkulacije pregled, ParametriKnjizenja p)
        {
            var rez = new RezultatKnjizenja();
            string connString = DbConnection.DobijConnString();
            if (string.IsNullOrWhiteSpace(connString))
            {
                rez.Poruka = "Nema veze sa bazom — provjeri Postavke (Finans/MultiFin server).";
                return rez;
            }

            // Starts from the code found in the first phase and is replaced below when a new
            // supplier is inserted.
            int sifraKomitenta = pregled.Dobavljac.SifraKomitenta;

            try
            {
                using (SqlConnection conn = new SqlConnection(connString))
                {
                    await conn.OpenAsync();

                    // 1. Dobavljač — dodaj novog ako ne postoji u MultiFin-u (ne kad se dodaje na postojeći dokument)
                    if (!p.DodajNaPostojeci && !pregled.Dobavljac.PostojiUBazi)
                    {
                        // The next supplier code is MAX(SIFRA)+1 among type K rows, read before
                        // the transaction starts. With codes 1 to 40 in use, the new supplier gets
                        // 41, and an empty table gives 1.
                        using (SqlCommand cmdMax = new SqlCommand("SELECT ISNULL(MAX(SIFRA), 0) + 1 FROM Komitenti WHERE TIP='K'", conn))
                        {
                            sifraKomitenta = Convert.ToInt32(await cmdMax.ExecuteScalarAsync());

                            using SqlTransaction transK = conn.BeginTransaction();
                            try
                            {
                                // Inserts the supplier with fixed account values and PDV flag 1.
                                // NAZ3 takes the VAT number and PDVBROJ takes the ID number.
                                string sqlInsK = @"INSERT INTO Komitenti (TIP, SIFRA, NAZ1, NAZ2, NAZ3, NAZ4, POSTA, NAZ5, NAZ6, NAZ7, konto, SIFOPST, PDVBROJ, PROTUKONTO, PDV, SYNC)
                            VALUES ('K', @s, @n1, @n2, @n3, @n4, @pst, @n5, @n6, @n7, '2110', 0, @jib, '4320', 1, 0)";

                                using (SqlCommand cmdK = new SqlCommand(sqlInsK, conn, transK))
                                {
                                    cmdK.Parameters.AddWithValue("@s", sifraKomitenta);
                                    cmdK.Parameters.AddWithValue("@n1", pregled.Dobavljac.Naziv);
                                    cmdK.Parameters.AddWithValue("@n2", pregled.Dobavljac.Djelatnost);
                                    cmdK.Parameters.AddWithValue("@n3", pregled.Dobavljac.PdvBroj);
                                    cmdK.Parameters.AddWithValue("@n4", pregled.Dobavljac.Adresa);
                                    cmdK.Parameters.AddWithValue("@pst", pregled.Dobavljac.PttGrad);
                                    cmdK.Parameters.AddWithValue("@n5", pregled.Dobavljac.Telefoni);
                                    cmdK.Parameters.AddWithValue("@n6", pregled.Dobavljac.Ziro1);
                                    cmdK.Parameters.AddWithValue("@n7", pregled.Dobavljac.Ziro2);
                                    cmdK.Parameters.AddWithValue("@jib", pregled.Dobavljac.Jib);
                                    await cmdK.ExecuteNonQueryAsync();
                                }

                                // Each new supplier also gets one placeholder vehicle row with
                                // code 0. It is written in the same transaction, so the supplier
                                // and vehicle rows are committed or rolled back together.
                                string sqlInsVoz = @"INSERT INTO komitentivozila (TIPKOM, SIFKOM, SIFRA, TIP, REGOZNAKA, SYNC) VALUES ('K', @s, 0, '-', 'NEPOZNATO', 0)";
                                using (SqlCommand cmdVoz = new SqlCommand(sqlInsVoz, conn, transK))
                                {
                                    cmdVoz.Parameters.AddWithValue("@s", sifraKomitenta);
                                    await cmdVoz.ExecuteNonQueryAsync();
                                }

                                transK.Commit();
                                rez.Log.AppendLine($"Dodan novi dobavljač: {pregled.Dobavljac.Naziv} pod šifrom {sifraKomitenta}");
                            }
                            catch
                            {
                                // The rethrow reaches the outer catch, which reports the failure.
                                // No article or document row has been written at that point.
                                transK.Rollback();
                                throw;
                            }
                        }
                    }
                    else if (!p.DodajNaPostojeci)
                    {
                        // An existing supplier is only logged under the code found by
                        // PripremiPregled.
                        rez.Log.AppendLine($"Dobavljač: {pregled.Dobavljac.Naziv} (šifra: {sifraKomitenta})");
                    }
                    else
                    {
                        // When adding to an existing document, the supplier is neither checked nor
                        // inserted, and KnjiziRobniUlaz writes no header that would use its code.
                        rez.Log.AppendLine("Dodavanje na postojeći dokument — komitent se ne provjerava.");
                    }

                    // 2. Ažuriranje postojećih i unos novih artikala
                    foreach (var red in pregled.Stavke)
                    {
                        // The article steps run on the connection without a transaction, so their
                        // inserts and price updates stay in the database even when KnjiziRobniUlaz
                        // later rolls back.
                        if (red.PostojiUBazi)
                        {
                            // Existing articles only get their purchase price NC overwritten with
                            // the line's value.
                            string sqlUpd = "UPDATE Robe SET NC=@nc WHERE SIFROB=@sif";
                            using (SqlCommand cmdUpd = new SqlCommand(sqlUpd, conn))
                            {
                                cmdUpd.Parameters.AddWithValue("@nc", red.Nc);
                                cmdUpd.Parameters.AddWithValue("@sif", red.SifraRobe);
                                await cmdUpd.ExecuteNonQueryAsync();
                            }
                        }
                        else
                        {
                            // A new article's code is MAX(SIFROB)+1 over all articles, read once
                            // per new line, so two new lines in one preview get consecutive codes.
                            using (SqlCommand cmdMax = new SqlCommand("SELECT ISNULL(MAX(SIFROB), 0) + 1 FROM Robe", conn))
                            {
                                int novaSifra = Convert.ToInt32(await cmdMax.ExecuteScalarAsync());
                                // An empty barcode is replaced by the new code as text, the name
                                // is cut to 50 characters, and an empty unit becomes KOM.
                                string bar = string.IsNullOrEmpty(red.Barkod) ? novaSifra.ToString() : red.Barkod;
                                string naz = red.Naziv.Length > 50 ? red.Naziv.Substring(0, 50) : red.Naziv;
                                string jmj = string.IsNullOrEmpty(red.Jmj) ? "KOM" : red.Jmj;

                                // The remaining columns of a new article get fixed values; only
                                // code, barcode, name, NC and unit come from the line.
                                string sqlInsR = @"INSERT INTO Robe
                            (SIFROB, BARKOD, NAZIV, ASORTIMAN, NC, JMJ, MINKOL, NOVSIF, PAK,
                             PROIZVOD, TARID, ZAVTR, TIPTROSKA, TROSAKID, ZAUSTAVI,
                             TIPPROIZV, SIFPROIZV, FIXNAESENC, SYNC)
                            VALUES
                            (@sif, @bar, @naz, 1, @nc, @jmj, 0, 0, 1,
                             0, 1, 0, 1, 2, 0,
                             'D', 1, 0, 0)";

                                using (SqlCommand cmdInsR = new SqlCommand(sqlInsR, conn))
                                {
                                    cmdInsR.Parameters.AddWithValue("@sif", novaSifra);
                                    cmdInsR.Parameters.AddWithValue("@bar", bar);
                                    cmdInsR.Parameters.AddWithValue("@naz", naz);
                                    cmdInsR.Parameters.AddWithValue("@nc", red.Nc);
                                    cmdInsR.Parameters.AddWithValue("@jmj", jmj);
                                    await cmdInsR.ExecuteNonQueryAsync();

                                    // Writing the code and flag back into the preview gives
                                    // KnjiziRobniUlaz a SIFROB for every line. Calling
                                    // SnimiPregled again on the same preview will update these
                                    // articles rather than insert them again.
                                    red.SifraRobe = novaSifra;
                                    red.PostojiUBazi = true;
                                }
                            }
                        }
                    }
                    rez.Log.AppendLine("Artikli provjereni i uneseni.");

                    // 3. Upis ulaznog predračuna
                    await KnjiziRobniUlaz(conn, pregled, sifraKomitenta, p, rez);

                    // KnjiziRobniUlaz leaves its reason in Poruka when it rolled back.
                    rez.Uspjesno = string.IsNullOrEmpty(rez.Poruka);
                    return rez;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the supplier transaction, the article steps or KnjiziRobniUlaz's
                // rethrow all end here, with Uspjesno set to false.
                rez.Uspjesno = false;
                rez.Poruka = "Greška pri knjiženju: " + ex.Message;
                return rez;
            }
        }

        /// <summary>
        /// Writes the type-21 document header, or checks that an existing one is present, and then
        /// writes its lines, all in one transaction. Invalid input rolls back and returns without
        /// throwing, with the reason in Poruka, so SnimiPregled reports the failure and
        /// NoviBrojDokumenta stays unset.
        /// </summary>
        private static async Task KnjiziRobniUlaz(SqlConnection conn, PregledKalkulacije pregled, int sifraKomitenta, ParametriKnjizenja p, RezultatKnjizenja rez)
        {
            rez.Log.AppendLine("Knjiženje u toku...");

            using SqlTransaction trans = conn.BeginTransaction();
            try
            {
                // A checked box forces PDV on. Otherwise the new-document branch derives it from
                // the VAT number, and when adding to an existing document it stays 0.
                int imaPdv = p.ImaPdvCheckbox ? 1 : 0;

                int noviBrDok;

                if (!p.DodajNaPostojeci)
                {
                    // Document numbers run separately per object type and code for type 21, and
                    // the query runs inside the transaction. With numbers up to 57 in use, the new
                    // document is 58.
                    using (SqlCommand cmdBr = new SqlCommand(@"SELECT ISNULL(MAX(BRDOK), 0) + 1 FROM RobaDokument WHERE TIPOBJ=@tp AND SIFOBJ=@sf AND TIPDOK=21", conn, trans))
                    {
                        cmdBr.Parameters.AddWithValue("@tp", p.TipObjekta);
                        cmdBr.Parameters.AddWithValue("@sf", p.SifraObjekta);
                        noviBrDok = Convert.ToInt32(await cmdBr.ExecuteScalarAsync());
                    }

                    // An unparseable or empty date falls back to today, as the expense posting
                    // falls back to its posting date.
                    if (!DateTime.TryParseExact(pregled.Dobavljac.DatumRacuna, new[] { "dd.MM.yyyy.", "dd.MM.yyyy", "d.M.yyyy.", "d.M.yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime datRn))
                        datRn = DateTime.Today;

                    // Provjera PDV-a: PDV broj od 12 znakova znači PDV račun
                    if (!p.ImaPdvCheckbox)
                    {
                        imaPdv = (pregled.Dobavljac.PdvBroj.Length == 12) ? 1 : 0;
                    }

                    // A non-numeric or empty payment term becomes 0 days.
                    if (!int.TryParse(pregled.Dobavljac.RokPlacanja, out int rokPlac)) rokPlac = 0;

                    // The header takes the server's current time for DATUM and DOPDAT and the
                    // parsed invoice date for FAKDAT, with fixed text and flags in the other
                    // columns.
                    string sqlInsHead = @"INSERT INTO RobaDokument
                        (TIPOBJ, SIFOBJ, TIPDOK, BRDOK, DATUM, TIPKOM, KOMITID, VOZILOID, BRFAK, FAKDAT, DOPDAT,
                         BROJNIV, KNJIZENO, OPIS, PLACENO, ROKPL, NAPOMENA, PDV, FISKRACUN, SIFRABAT, LASTEDIT, SYNC)
                        VALUES
                        (@tp, @sf, 21, @br, GETDATE(), 'K', @komId, 0, @brFak, @datFak, GETDATE(),
                         0, 0, 'Ulazni racun', 0, @rok, ' ', @imaPdv, 0, 0, 0, 0)";

                    using (SqlCommand cmdHead = new SqlCommand(sqlInsHead, conn, trans))
                    {
                        cmdHead.Parameters.AddWithValue("@tp", p.TipObjekta);
                        cmdHead.Parameters.AddWithValue("@sf", p.SifraObjekta);
                        cmdHead.Parameters.AddWithValue("@br", noviBrDok);
                        cmdHead.Parameters.AddWithValue("@komId", sifraKomitenta);
                        cmdHead.Parameters.AddWithValue("@brFak", pregled.Dobavljac.BrojRacuna);
                        cmdHead.Parameters.AddWithValue("@datFak", datRn);
                        cmdHead.Parameters.AddWithValue("@rok", rokPlac);
                        cmdHead.Parameters.AddWithValue("@imaPdv", imaPdv);
                        await cmdHead.ExecuteNonQueryAsync();
                    }
                    rez.Log.AppendLine($"Kreiran dokument 21-{noviBrDok} za dobavljača šifra {sifraKomitenta}.");
                }
                else
                {
                    // Adding to an existing document needs a positive number that already exists
                    // for this object under type 21. If either check fails, the transaction rolls
                    // back and the reason is left in Poruka.
                    noviBrDok = p.BrojDokumenta;
                    if (noviBrDok <= 0)
                    {
                        trans.Rollback();
                        rez.Poruka = "Neispravan ili prazan broj dokumenta — provjerite unos prije dodavanja stavki.";
                        return;
                    }

                    using (SqlCommand cmdExist = new SqlCommand(@"SELECT COUNT(*) FROM RobaDokument WHERE TIPOBJ=@tp AND SIFOBJ=@sf AND TIPDOK=21 AND BRDOK=@br", conn, trans))
                    {
                        cmdExist.Parameters.AddWithValue("@tp", p.TipObjekta);
                        cmdExist.Parameters.AddWithValue("@sf", p.SifraObjekta);
                        cmdExist.Parameters.AddWithValue("@br", noviBrDok);
                        int cnt = Convert.ToInt32(await cmdExist.ExecuteScalarAsync());
                        if (cnt == 0)
                        {
                            trans.Rollback();
                            rez.Poruka = $"Dokument 21-{noviBrDok} ne postoji za objekat {p.TipObjekta}-{p.SifraObjekta}!";
                            return;
                        }
                    }
                    rez.Log.AppendLine($"Dodavanje stavki na postojeći dokument 21-{noviBrDok}...");
                }

                using (SqlCommand cmdMaxR = new SqlCommand(@"SELECT ISNULL(MAX(RBR), 0) + 1 FROM RobaKarticaPredracuna WHERE TIPOBJ=@tp AND SIFOBJ=@sf AND TIPDOK=21 AND BRDOK=@br", conn, trans))
                {
                    cmdMaxR.Parameters.AddWithValue("@tp", p.TipObjekta);
                    cmdMaxR.Parameters.AddWithValue("@sf", p.SifraObjekta);
                    cmdMaxR.Parameters.AddWithValue("@br", noviBrDok);
                    int rbr = Convert.ToInt32(await cmdMaxR.ExecuteScalarAsync());

                    foreach (var red in pregled.Stavke)
                    {
                        // Izračun FC = NC + 17% ako ima PDV
                        double fc = imaPdv == 1 ? red.Nc * 1.17 : red.Nc;

                        // Provjera postojeće cijene (RobaKolicina)
                        double pc;
                        // With KoristiPostojecuCijenu, the retail price already stored in
                        // RobaKolicina for this object is used, rounded to 0.05. Otherwise, or
                        // when no row or a NULL is found, the price is computed from NC plus the
                        // margin, with 17 percent added when PDV applies. For NC 10 and margin 20
                        // with PDV, 10 × 1.2 × 1.17 = 14.04, which rounds to 14.05; without PDV
                        // the result is 12.00.
                        if (p.KoristiPostojecuCijenu)
                        {
                            using (SqlCommand cmdPrevC = new SqlCommand(@"SELECT TOP 1 CIJENA FROM RobaKolicina WHERE TIPOBJ=@tp AND SIFOBJ=@sf AND SIFROB=@sifR", conn, trans))
                            {
                                cmdPrevC.Parameters.AddWithValue("@tp", p.TipObjekta);
                                cmdPrevC.Parameters.AddWithValue("@sf", p.SifraObjekta);
                                cmdPrevC.Parameters.AddWithValue("@sifR", red.SifraRobe);
                                object resC = await cmdPrevC.ExecuteScalarAsync();

                                if (resC != null && resC != DBNull.Value)
                                {
                                    pc = ZaokruziNa5Feninga(Convert.ToDouble(resC));
                                }
                                else
                                {
                                    // Ako nema u bazi (nova roba), računamo od nabavne cijene
                                    pc = imaPdv == 1
                                        ? ZaokruziNa5Feninga(red.Nc * (1.0 + p.MarzaProcenat / 100.0) * 1.17)
                                        : ZaokruziNa5Feninga(red.Nc * (1.0 + p.MarzaProcenat / 100.0));
                                }
                            }
                        }
                        else
                        {
                            // Račun maloprodajnu cijenu od NC povećane za maržu
                            pc = imaPdv == 1
                                ? ZaokruziNa5Feninga(red.Nc * (1.0 + p.MarzaProcenat / 100.0) * 1.17)
                                : ZaokruziNa5Feninga(red.Nc * (1.0 + p.MarzaProcenat / 100.0));
                        }

                        // CIJENA and DUZCIJENA both get the same retail price, MULT is fixed at 1,
                        // and RABAT is the line's discount percentage.
                        string sqlInsR = @"INSERT INTO RobaKarticaPredracuna
                        (TIPOBJ, SIFOBJ, TIPDOK, BRDOK, RBR, SIFROB, KOLICINA, FC, NC, CIJENA, DUZCIJENA, MULT, RABAT)
                        VALUES
                        (@tp, @sf, 21, @br, @rbr, @sifR, @kol, @fc, @nc, @pc, @pc, 1, @rab)";

                        using (SqlCommand cmdInsStavka = new SqlCommand(sqlInsR, conn, trans))
                        {
                            cmdInsStavka.Parameters.AddWithValue("@tp", p.TipObjekta);
                            cmdInsStavka.Parameters.AddWithValue("@sf", p.SifraObjekta);
                            cmdInsStavka.Parameters.AddWithValue("@br", noviBrDok);
                            // rbr++ gives each line the next number, in the preview's order.
                            cmdInsStavka.Parameters.AddWithValue("@rbr", rbr++);
                            cmdInsStavka.Parameters.AddWithValue("@sifR", red.SifraRobe);
                            cmdInsStavka.Parameters.AddWithValue("@kol", red.Kolicina);
                            cmdInsStavka.Parameters.AddWithValue("@nc", red.Nc);
                            cmdInsStavka.Parameters.AddWithValue("@fc", fc);
                            cmdInsStavka.Parameters.AddWithValue("@pc", pc);
                            cmdInsStavka.Parameters.AddWithValue("@rab", red.Rabat);
                            await cmdInsStavka.ExecuteNonQueryAsync();
                        }
                    }
                }

                // NoviBrojDokumenta is set only after a successful commit.
                trans.Commit();
                rez.NoviBrojDokumenta = noviBrDok;
                rez.Log.AppendLine($"Dokument 21-{noviBrDok} uspješno kreiran i proknjižen!");
            }
            catch
            {
                // Any database error rolls back the header and lines together, then is rethrown to
                // SnimiPregled's catch.
                trans.Rollback();
                throw;
            }
        }

        private static double ZaokruziNa5Feninga(double cijena)
        {
            // Rounds to the nearest multiple of 0.05. For 12.34, 12.34 / 0.05 = 246.8, which
            // rounds to 247 and gives 12.35. For 12.31, the quotient 246.2 rounds to 246 and gives
            // 12.30. Halfway cases go away from zero, and the result is a double, so it can carry
            // tiny binary fractions.
            return Math.Round(cijena / 0.05, MidpointRounding.AwayFromZero) * 0.05;
        }
    }
}
