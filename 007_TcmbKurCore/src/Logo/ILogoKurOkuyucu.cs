/*
 * Reads rates back from Logo. It lists rate tables (daily or not) and loads the LogoKurSozlugu
 * that OkuAsync needs, then reads records from chosen tables within an optional date range, capped
 * by enFazla. LogoOkuyucuFactory creates a reader per connection string.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TcmbKur.Core.Logo;

/// <summary>Logo kur okuma sözleşmesi.</summary>
public interface ILogoKurOkuyucu
{
    Task<IReadOnlyList<LogoKurTablosu>> TablolariListeleAsync(bool daily, CancellationToken ct);
    Task<LogoKurSozlugu> SozlukOkuAsync(CancellationToken ct);
    Task<LogoKurKaynaklari> KurKaynaklariAsync(CancellationToken ct);
    Task<IReadOnlyList<LogoKurKaydi>> OkuAsync(
        IReadOnlyList<LogoKurTablosu> tablolar, DateOnly? bas, DateOnly? bit,
        LogoKurSozlugu sozluk, int enFazla, CancellationToken ct);

    Task<IReadOnlyList<LogoDefterAdayi>> DefterAdaylariAsync(string tablo, int lref, CancellationToken ct);
}

public delegate ILogoKurOkuyucu LogoOkuyucuFactory(string connectionString);
