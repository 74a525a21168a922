// Stand-in for the maker's CY framework (not the real CY): the signed-in user (Kimlik); sign-in is not rebuilt, every permission is granted.
namespace CY.Veri;

public class Kimlik
{
    /// <summary>The signed-in user's row (a copy may carry another role, as a test does).</summary>
    public Kayit? Kullanici { get; private set; }

    public long? KullaniciId => Kullanici == null || Kullanici.Id == 0 ? null : Kullanici.Id;

    public string Rol => Kullanici?.Metin("rol") ?? string.Empty;

    public bool Yonetici => Rol == "yonetici";

    public void OturumAc(Kayit? kullanici) => Kullanici = kullanici;

    /// <summary>The stand-in grants every permission.</summary>
    public bool Izin(string tablo, string islem) => true;
}
