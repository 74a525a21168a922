/*
 * Exercises startup: every self-test named in D.Testler must return null from Baslat.TestCalistir,
 * the --test switch must exit with 0, and --demo must write a database file that Baslat.Ac reopens
 * with rows in four tables.
 */
using CY.Arayuz;
using Xunit;

namespace TarlaBayi.Tests;

public class BaslangicTest : Ortak
{
    public static TheoryData<string> OzTestler() => new(D.Testler.Select(t => t.Ad));

    [Theory, MemberData(nameof(OzTestler))]
    public void OzTest(string ad) => Assert.Null(Baslat.TestCalistir(Sektor, D, ad));

    [Fact]
    public void RiskTestiOturumsuzBaslarVeBiter()
    {
        // The risk-limit self-test starts signed out and must also finish with no user signed in.
        App.Kimlik.OturumAc(null);
        D.Testler.First(t => t.Ad.StartsWith("Risk limiti")).F(App);
        Assert.Null(App.Kimlik.Kullanici);
    }

    [Fact]
    public void TestAnahtari() => Assert.Equal(0, Giris.Main(["--test"]));

    [Fact]
    public void DemoDosyasi()
    {
        var dosya = Path.Combine(Path.GetTempPath(), "tarlabayi-demo-" + Guid.NewGuid().ToString("N") + ".db");
        Assert.Equal(0, Giris.Main(["--demo", dosya]));
        var app = Baslat.Ac(Sektor, D, dosya);
        foreach (var tablo in new[] { "satis", "lot", "karekod", "bildirim" })
            Assert.True(app.Say(tablo) > 0, tablo);
    }
}
