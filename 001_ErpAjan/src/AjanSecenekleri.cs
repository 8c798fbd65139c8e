using System.Reflection;
using Erp.Platform;

namespace Erp.Ajan;

/// <summary>
/// Ajanı kullanan ürünün kimliği ve klasörleri; ürün bunu kurar, ajan DI'dan tekil alır.
/// </summary>
public sealed class AjanSecenekleri
{
    /// <summary>Ürün kodu (lisans ve güncelleme sunucusundaki ad), ör. "TCMBKUR".</summary>
    public string UrunKodu { get; set; } = "";

    /// <summary>Ürünün görünen adı.</summary>
    public string UrunAdi { get; set; } = "";

    /// <summary>Ürünün Windows servis adı; güncelleyici kurulumda bu servisi durdurup başlatır.</summary>
    public string ServisAdi { get; set; } = "";

    /// <summary>Ajanın SQL tablolarının öneki.</summary>
    public string TabloOneki { get; set; } = "";

    /// <summary>Ayrı güncelleyicinin ayar dosyasını ve günlüklerini tuttuğu makine klasörü.</summary>
    public string GuncelleyiciKlasoru { get; set; } = "";

    /// <summary>Açıksa güncelleyicinin ayar dosyasına ajanın lisans dosyalarının yolları da yazılır.</summary>
    public bool GuncelleyiciLisansYollari { get; set; }

    /// <summary>Çalışan programın sürümü (bilgi sürümü, derleme eki "+…" olmadan).</summary>
    public string SurumMetni()
    {
        var asm = Assembly.GetEntryAssembly() ?? typeof(AjanSecenekleri).Assembly;
        var bilgi = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(bilgi))
            return bilgi.Split('+')[0];
        return asm.GetName().Version?.ToString(3) ?? "0.0.0";
    }

    /// <summary>Ajanın makine düzeyindeki veri klasörü: <c>{kök}\ERP\{UrunKodu}\ajan</c>.</summary>
    public string VeriKlasoruYolu() => MakineDurumYolu.Klasor("ajan", UrunKodu);
}
