namespace Erp.Ajan.Kontrol;

/// <summary>
/// HTML kaçışı. Durum etiketlerine lisans sunucusundan gelen metin basılıyor;
/// kaçırılmazsa bu metin HTML enjeksiyonuna yol açabilir. HTML basılmadan önce
/// üretilen her metin kaçırılmalı.
/// </summary>
public static class AjanHtml
{
    /// <summary>
    /// &amp; must be replaced first; done later it would double-escape the entities added by the
    /// other replacements.
    /// </summary>
    public static string E(string? s) => (s ?? "")
        .Replace("&", "&amp;")
        .Replace("<", "&lt;")
        .Replace(">", "&gt;")
        .Replace("\"", "&quot;")
        .Replace("'", "&#39;");
}
