using TcmbKur.Core.Kur;
using TcmbKur.Core.Logo;

namespace TcmbKur.App.Services;

/// <summary>
/// Logo kur tablolarının arşivle karşılaştırma sonucu —
/// <c>LogoKurGorunumService</c>'in dönüşü.
/// </summary>
public sealed record LogoKurGorunum(
    IReadOnlyList<LogoKurTablosu> Tablolar,
    IReadOnlyList<LogoKurKiyasSatiri> Satirlar,
    LogoKurOzet Ozet,
    IReadOnlyList<string> Uyarilar,
    LogoOrtakKarar Ortak,
    KurEslestirme Eslestirme);
