namespace TcmbKur.Core.Logo;

/// <summary>
/// Logo ön muhasebe firması.
/// <para>
/// <see cref="ExchangeTablosuVar"/>, firmanın kur (Exchange) tablosunun
/// var olup olmadığını belirtir.
/// </para>
/// </summary>
/// <param name="Nr">Firma numarası (L_CAPIFIRM.NR). Tablo adındaki 3 haneli kısım.</param>
/// <param name="Ad">Firma adı — yalnızca bilgi amaçlı.</param>
/// <param name="ExchangeTablosuVar">Bu firma için kur tablosu var mı?</param>
public sealed record LogoFirma(int Nr, string Ad, bool ExchangeTablosuVar);
