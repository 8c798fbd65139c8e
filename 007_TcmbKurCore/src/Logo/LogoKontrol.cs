/*
 * Records for a Logo setup check: each table lists its expected, missing and undefined names, and
 * the overall result is complete only when no table has missing names.
 */
namespace TcmbKur.Core.Logo;

/// <summary>Aranan tablolardan biri: beklenen isimler, eksikler ve tanimsizlar.</summary>
public sealed record LogoKontrolTablo(
    int FirmNr,
    string Ad,
    string Tablo,
    IReadOnlyList<string> Beklenen,
    IReadOnlyList<string> Eksik,
    IReadOnlyList<string> Tanimsiz)
{
    /// <summary>
    /// Undefined names do not affect completeness.
    /// </summary>
    public bool Tam => Eksik.Count == 0;
}

/// <summary>Logo kurulum teşhisinin sonucu.</summary>
public sealed record LogoKontrolSonucu(
    DateOnly HedefTarih,
    IReadOnlyList<LogoKontrolTablo> Tablolar,
    IReadOnlyList<Uyari> Uyarilar)
{
    /// <summary>
    /// With no tables, All returns true, so the result counts as complete.
    /// </summary>
    public bool Tam => Tablolar.All(t => t.Tam);
    public int EksikSayisi => Tablolar.Sum(t => t.Eksik.Count);
}
