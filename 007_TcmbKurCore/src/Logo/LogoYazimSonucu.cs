/*
 * Immutable summary of a write run with counts, per-record entries and warnings, where Tamamlanan
 * is 0 unless given.
 */
using System.Collections.Generic;

namespace TcmbKur.Core.Logo;

public sealed record LogoYazimSonucu(
    int Eklenen,
    int Guncellenen,
    int Atlanan,
    int FirmaSayisi,
    IReadOnlyList<LogoYazimKaydi> Kayitlar,
    IReadOnlyList<Uyari> Uyarilar,
    int Tamamlanan = 0);
