using Microsoft.AspNetCore.Components;

namespace Calsalor.Blazor;

/// <summary>
/// Hata ekranı kartı (404/500/…). Yerleşim sarmalı (dikey ortalama) dışarıda.
/// Dil <see cref="Etiketler"/> ile ezilebilir; varsayılan
/// <see cref="CalsalorHataEtiketleri.Varsayilan"/>.
/// </summary>
public partial class CalsalorHataKarti : ComponentBase
{
    /// <summary>HTTP durum kodu.</summary>
    [Parameter] public int Kod { get; set; } = 404;

    /// <summary>Ana sayfa adresi.</summary>
    [Parameter] public string AnaSayfaHref { get; set; } = "/";

    /// <summary>
    /// Hata kimliği (kopyalanabilir). Boş → gösterilmez.
    /// </summary>
    [Parameter] public string? Kimlik { get; set; }

    [Parameter] public CalsalorHataEtiketleri? Etiketler { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// Falls back to the default labels when none are given, so E is never null.
    /// </summary>
    private CalsalorHataEtiketleri E => Etiketler ?? CalsalorHataEtiketleri.Varsayilan;
}
