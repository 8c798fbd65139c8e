namespace TcmbKur.Core.Logo;

/// <summary>Bir tablonun bilgi sütunu (ad ve veri tipi).</summary>
public sealed record LogoSutun(string Ad, string Tip);

/// <summary>Bir firmanın kur tablosunun olup olmadığı ve kur kaynağı.</summary>
public sealed record LogoFirmaKurKaynagi(int FirmNr, string Ad, bool TablosuVar, LogoKurKaynagi Kaynak);

/// <summary>Kur sütunu için firma bazında tanılama.</summary>
public sealed record LogoKurKaynaklari(
    string Sutun,
    IReadOnlyList<LogoFirmaKurKaynagi> Firmalar);
