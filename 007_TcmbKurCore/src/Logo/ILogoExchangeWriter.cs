/*
 * Contract for working against one Logo database: test the connection, list firms and users, write
 * rates, undo writes, complete entries through DefterTamamlaAsync, and check which rates exist for
 * a target date. LogoWriterFactory builds a writer per connection string, so each instance is
 * bound to one database.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TcmbKur.Core.Logo;

/// <summary>Logo okuma/yazma sözleşmesi.</summary>
public interface ILogoExchangeWriter
{
    Task<IReadOnlyList<string>> TestAsync(CancellationToken ct);
    Task<IReadOnlyList<LogoFirma>> FirmalariListeleAsync(CancellationToken ct);
    Task<IReadOnlyList<LogoKullanici>> KullanicilariListeleAsync(CancellationToken ct);
    Task<LogoYazimSonucu> YazAsync(LogoYazimIstegi istek, CancellationToken ct);
    /// <summary>
    /// Undo takes the same LogoYazimKaydi records that IKurArsiv.YazimKaydet stores, plus the user
    /// number to act as.
    /// </summary>
    Task<LogoGeriAlmaSonucu> GeriAlAsync(IReadOnlyList<LogoYazimKaydi> kayitlar, int kullaniciNo, CancellationToken ct);
    Task<LogoDefterSonucu> DefterTamamlaAsync(IReadOnlyList<LogoDefterIsi> isler, int kullaniciNo, CancellationToken ct);
    Task<LogoKontrolSonucu> KontrolAsync(DateOnly hedefTarih, IReadOnlyList<string> kodlar,
        IReadOnlyList<int> firmaNolari, bool dailyKontrol, CancellationToken ct);
}

public delegate ILogoExchangeWriter LogoWriterFactory(string connectionString);
