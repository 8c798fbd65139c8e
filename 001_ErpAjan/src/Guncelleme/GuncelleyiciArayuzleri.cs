using System.Text.Json.Nodes;

namespace Erp.Ajan.Guncelleme;

/// <summary>Elle girilmiş güncelleme API anahtarı; otomatik kayıtla anahtar alınmadıysa kullanılır.</summary>
public interface IGuncelleyiciElleAnahtar
{
    ValueTask<string?> AnahtarAsync(CancellationToken ct);
}

/// <summary>Güncelleyicinin ayar dosyasına (<c>ErpUpdate</c> bölümüne) ürünün eklediği alanlar, ör. "Vekil".</summary>
public interface IGuncelleyiciEkAlanlar
{
    JsonObject Alanlar();
}
