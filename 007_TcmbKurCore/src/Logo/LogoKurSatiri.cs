namespace TcmbKur.Core.Logo;

/// <summary>
/// Kur tablosuna satır olarak yazılacak hale getirilmiş bir TCMB kur satırı.
/// <para>
/// Tabloda tek bir satış kolonu yoktur — 4 ayrı kur sütunu var
/// (<c>RATES1..4</c>).
/// </para>
/// </summary>
/// <param name="Kod">Para birimi kodu (USD/EUR/JPY).</param>
/// <param name="Rates1">Birinci kur değeri (<c>RATES1</c> kolonu).</param>
/// <param name="Rates2">İkinci kur değeri (<c>RATES2</c> kolonu).</param>
/// <param name="Rates3">Üçüncü kur değeri (<c>RATES3</c> kolonu).</param>
/// <param name="Rates4">Dördüncü kur değeri (<c>RATES4</c> kolonu).</param>
public sealed record LogoKurSatiri(
    string Kod,
    double Rates1,
    double Rates2,
    double Rates3,
    double Rates4);
