namespace TcmbKur.Core.Logo;

/// <summary>Logo veritabanı adayı: adı, NR &gt; 0 firma sayısı ve LG_EXCHANGE_### tablo sayısı.</summary>
public sealed record LogoDbAdayi(string Ad, int FirmaSayisi, int ExchangeTabloSayisi);
