/*
 * Checks that the three posting services reject a failed AI result, missing AI data or empty input
 * by returning a failed result with a message. No database connection is set up here, so these
 * inputs must be refused before any database work. Each result is compared as a tuple, so both the
 * Uspjesno flag and the exact message text must match.
 */
using Xunit;

namespace AiObrada.Tests;

/// <summary>The checks that the posting services make before they ask DbConnection.</summary>
public class ServisiTests
{
    [Fact]
    public async Task IzvodSeOdbijaPrijeBaze()
    {
        // A failed AI result passes its own Poruka through unchanged.
        var neuspjelo = await IzvodKnjizenjeService.ParsirajIzvod(new AiIzvodRezultat { Uspjeh = false, Poruka = "Kvota je potrošena." });
        Assert.Equal((false, "Kvota je potrošena."), (neuspjelo.Uspjesno, neuspjelo.Poruka));

        // A success with no transactions still fails, but the statement number 3 is kept in the
        // result.
        var prazno = await IzvodKnjizenjeService.ParsirajIzvod(new AiIzvodRezultat { Uspjeh = true, BrojIzvoda = "3" });
        Assert.Equal((false, "AI nije vratio nijednu transakciju.", "3"), (prazno.Uspjesno, prazno.Poruka, prazno.BrojIzvoda));

        var bezStavki = await IzvodKnjizenjeService.KnjiziIzvod(new List<StavkaIzvoda>(), "2000", DateTime.Today, "1");
        Assert.Equal((false, "Nema stavki za knjiženje."), (bezStavki.Uspjesno, bezStavki.Poruka));

        // An account made only of spaces is rejected like a missing one, even with one item
        // present.
        var bezKonta = await IzvodKnjizenjeService.KnjiziIzvod(new List<StavkaIzvoda> { new() { Iznos = 10 } }, "  ", DateTime.Today, "1");
        Assert.Equal((false, "Konto glavne banke nije unesen."), (bezKonta.Uspjesno, bezKonta.Poruka));
    }

    [Fact]
    public async Task KalkulacijaSeOdbijaPrijeBaze()
    {
        var neuspjelo = await RacunKnjizenjeService.PripremiPregled(new AiRezultat { Uspjeh = false, Poruka = "Slika nije čitljiva." });
        Assert.Equal((false, "Slika nije čitljiva."), (neuspjelo.Uspjesno, neuspjelo.Poruka));

        // Success with no supplier data fails; the expense service below must give the same
        // message.
        var bezDobavljaca = await RacunKnjizenjeService.PripremiPregled(new AiRezultat { Uspjeh = true });
        Assert.Equal((false, "AI odgovor nema podatke o dobavljaču."), (bezDobavljaca.Uspjesno, bezDobavljaca.Poruka));
    }

    [Fact]
    public async Task TrosakSeOdbijaPrijeBaze()
    {
        var neuspjelo = await TroskovKnjizenjeService.PripremiPregled(new AiTroskovRezultat { Uspjeh = false, Poruka = "Slika nije čitljiva." });
        Assert.Equal((false, "Slika nije čitljiva."), (neuspjelo.Uspjesno, neuspjelo.Poruka));

        var bezDobavljaca = await TroskovKnjizenjeService.PripremiPregled(new AiTroskovRezultat { Uspjeh = true });
        Assert.Equal((false, "AI odgovor nema podatke o dobavljaču."), (bezDobavljaca.Uspjesno, bezDobavljaca.Poruka));
    }
}
