/*
 * Enums shared by Logo reading and writing: decisions on existing rates, per-rate status, write
 * outcomes, entry fields and blockers, and results of learning a table id.
 */
namespace TcmbKur.Core.Logo;

public enum LogoKararTuru
{
    Atla,
    EksikleriTamamla,
    TumunuGuncelle
}

public enum LogoKurKaynagi { Firma, Ortak, Bilinmiyor }

public enum LogoKurDurum
{
    Yazilmis,
    DegerFarkli,
    Yazilmamis,
    ArsivdeYok,
    Tanimsiz
}

public enum OrtakTabloSecimi { Otomatik, Goster, Gizle }

public enum LogoYazimSinifi
{
    Eklendi,
    Guncellendi,
    EksikTamamlandi
}

/// <summary>
/// Holds the SQL action taken, kept separate from the LogoYazimSinifi classification of the same
/// written row.
/// </summary>
public enum LogoYazimIslem
{
    Insert,
    Update
}

public enum LogoDefterAlani
{
    Logicalref,
    Tableid,
    Dataref,
    ModifiedBy,
    ModifiedDate,
    ModifiedHour,
    ModifiedMin,
    ModifiedSec,
    UserName,
    Modiftxt
}

public enum LogoDefterEngeli
{
    Yok,
    KullaniciSecilmemis,
    AdayYok,
    TabloIdBilinmiyor
}

public enum LogoDefterIslemi
{
    Ekleme,
    Guncelleme,
    GeriAlma
}

public enum LogoDefterKaynak
{
    Bizim,
    Ornek,
    Hesap
}

public enum LogoDenetimKaynagi
{
    Yok,
    Capiblock,
    Gecmis
}

public enum LogoTabloIdOgrenmeDurumu
{
    Ogrenildi,
    TabloTaninmiyor,
    AdayYok,
    Belirsiz,
    Celiski
}
