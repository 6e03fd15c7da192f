/*
 * Tests LicencaService.Status and Poruka by writing the blocked flag and the subscription and
 * trial end dates into the settings, then reading the result. Dates are computed relative to
 * today, so the day thresholds hold on whatever day the tests run.
 */
using Xunit;

namespace AiObrada.Tests;

/// <summary>The licence rules, driven through licenca_settings.json (the registry isn't there on Linux).</summary>
public class LicencaTests
{
    /// <summary>
    /// Each call rewrites all three keys, so values from an earlier case never carry into the next.
    /// </summary>
    private static void Postavi(string blokirano = "0", string aktivnaDo = "", string probniDo = "")
    {
        LicencaSettings.Set("licenca_blokirano", blokirano);
        LicencaSettings.Set("licenca_aktivna_do", aktivnaDo);
        LicencaSettings.Set("licenca_probni_do", probniDo);
    }

    /// <summary>
    /// e.g. Dan(-5) gives the date five days before today as yyyy-MM-dd.
    /// </summary>
    private static string Dan(int pomak) => DateTime.Today.AddDays(pomak).ToString("yyyy-MM-dd");

    [Fact]
    public void BlokiranoJeTvrdoIsteklo()
    {
        // Blocking wins even over a subscription that still has 100 days to run.
        Postavi(blokirano: "1", aktivnaDo: Dan(100));
        Assert.Equal(StatusLicence.IsteklaTvrdo, LicencaService.Status());
        Assert.StartsWith("⛔ Pristup je privremeno onemogućen.", LicencaService.Poruka());
    }

    /// <summary>
    /// The boundaries: 7 days left is still Ok and 6 is already UskoroIstice; 10 days past the end
    /// is the soft expiry and 11 the hard one.
    /// </summary>
    [Theory]
    [InlineData(7, StatusLicence.Ok)]
    [InlineData(6, StatusLicence.UskoroIstice)]
    [InlineData(-10, StatusLicence.IsteklaMeko)]
    [InlineData(-11, StatusLicence.IsteklaTvrdo)]
    public void PretplataPoDanimaDoKraja(int dana, StatusLicence ocekivano)
    {
        Postavi(aktivnaDo: Dan(dana));
        Assert.Equal(ocekivano, LicencaService.Status());
    }

    [Fact]
    public void ProbniRadIPretplataImajuSvojeRijeci()
    {
        Postavi(probniDo: Dan(3));
        // A trial period alone does not count as activated.
        Assert.False(LicencaService.JeAktivirano);
        Assert.StartsWith("⚠ Probni rad ističe za 3 dana", LicencaService.Poruka());

        Postavi(aktivnaDo: Dan(3));
        Assert.StartsWith("⚠ Pretplata ističe", LicencaService.Poruka());

        Postavi(aktivnaDo: Dan(-5));
        Assert.StartsWith("⚠ Pretplata je istekla", LicencaService.Poruka());

        Postavi(probniDo: Dan(-20));
        Assert.StartsWith("⛔ Probni rad je istekao", LicencaService.Poruka());
    }
}
