namespace Erp.Tcmb;

/// <summary>Tek bir döviz kuru kaydı. Birim dönüşümü için <see cref="BirimeBol"/>'ı kullanın.</summary>
public sealed record TcmbRate(
    string Kod,           // ISO kodu — "USD"
    string Ad,            // Türkçe ad — "ABD DOLARI"
    string AdEn,          // İngilizce ad — "US DOLLAR"
    int Birim,            // kaç birim için verildiği — çoğu 1, Japon Yeni gibi bazıları 100/10
    decimal DovizAlis,    // ForexBuying
    decimal DovizSatis,   // ForexSelling
    decimal EfektifAlis,  // BanknoteBuying
    decimal EfektifSatis, // BanknoteSelling
    decimal CaprazUsd)    // TCMB'nin USD üzerinden çapraz kuru
{
    /// <summary>Birim 1'den büyükse alış/satış kurlarını tek birime böler; çapraz kur olduğu gibi kalır.</summary>
    public TcmbRate BirimeBol() =>
        Birim > 1
            ? this with
            {
                Birim = 1,
                DovizAlis = DovizAlis / Birim,
                DovizSatis = DovizSatis / Birim,
                EfektifAlis = EfektifAlis / Birim,
                EfektifSatis = EfektifSatis / Birim
            }
            : this;
}

/// <summary>Bir tarihe ait TCMB güncel kur bülteni.</summary>
public sealed record TcmbBulletin(
    DateOnly Tarih,                 // TCMB'nin ilan ettiği tarih
    string BultenNo,                // Bulten_No
    IReadOnlyList<TcmbRate> Kurlar); // kur listesi
