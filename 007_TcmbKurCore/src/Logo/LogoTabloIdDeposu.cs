/*
 * Keeps one TABLEID evidence record per Logo table in a JSON file, keyed by the trimmed upper-case
 * table name and looked up case-insensitively. Every read goes through TryOku, which drops records
 * whose table has no ledger or whose id conflicts with the fixed id from LogoGecmis.TabloId. Oku
 * and Harita fall back to an empty map when the file can't be parsed. Kaydet and Unut both go
 * through Degistir, which refuses to write over an unreadable file, applies the change to a copy,
 * and swaps the file in through a temporary file.
 */
namespace TcmbKur.Core.Logo;
using System.Text.Json;
using Erp.Platform;
public sealed class LogoTabloIdDeposu
{
    private readonly bool sertlestir;
    public const string Alan = "Logo", DosyaAdi = "tabloid.json";
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public LogoTabloIdDeposu(string klasor, bool sertlestir = false)
    {
        this.sertlestir = sertlestir;
        Dosya = Path.Combine(klasor, DosyaAdi);
    }
    public string Dosya { get; }
    /// <summary>
    /// The default store uses the machine state folder for this area and hardens that directory
    /// before every write.
    /// </summary>
    public static LogoTabloIdDeposu Varsayilan() => new(MakineDurumYolu.Klasor(Alan, "TCMBKUR"), sertlestir: true);

    /// <summary>Okunamazsa boş harita döner. Yazım kararında kullanılmaz: <see cref="Degistir"/>
    /// okunamayan dosyayı ezmez, eldeki kanıtlar korunur.</summary>
    public IReadOnlyDictionary<string, LogoTabloIdKaniti> Oku() => TryOku(out var harita) ? harita : Bos();
    public IReadOnlyDictionary<string, int> Harita() => Oku().ToDictionary(k => k.Key, k => k.Value.TabloId, StringComparer.OrdinalIgnoreCase);

    public void Kaydet(LogoTabloIdKaniti kanit)
    {
        // A null table name becomes "" and goes through the same ledger check. Normalizing here
        // matches the key form that TryOku uses, so " cur " and "CUR" replace the same record.
        var tablo = kanit.Tablo?.Trim().ToUpperInvariant() ?? "";
        if (LogoGecmis.DefterTablosu(tablo) == null) throw new ArgumentException($"Defteri bilinmeyen tablo: '{kanit.Tablo}'.", nameof(kanit));
        // A table with a fixed id accepts only that id: with a fixed id of 5, evidence carrying 7
        // throws.
        if (LogoGecmis.TabloId(tablo) is { } sabit && sabit != kanit.TabloId)
            throw new ArgumentException($"{tablo} için sabit TABLEID {sabit}; {kanit.TabloId} yazılmaz.", nameof(kanit));
        Degistir(h => h[tablo] = kanit with { Tablo = tablo });
    }

    public bool Unut(string tablo)
    {
        var sildi = false;
        // Returns whether the normalized key existed. The file is rewritten even when nothing was
        // removed, and the call throws if the file is unreadable.
        Degistir(h => sildi = h.Remove(tablo.Trim().ToUpperInvariant()));
        return sildi;
    }

    private void Degistir(Action<Dictionary<string, LogoTabloIdKaniti>> islem)
    {
        if (!TryOku(out var mevcut))
            // Okunamayan meta varken "Oku()" yutmasına güvenip sıfırdan yazmak, ezmek demektir; eldeki kanıt kaybolmasın.
            throw new InvalidDataException($"{Dosya} okunamıyor; önceki kanıtlar ezilmesin diye yazılmadı.");
        var guncel = new Dictionary<string, LogoTabloIdKaniti>(mevcut, StringComparer.OrdinalIgnoreCase);
        islem(guncel);
        Directory.CreateDirectory(Path.GetDirectoryName(Dosya)!);
        if (sertlestir) MakineDurumYolu.Sertlestir(Path.GetDirectoryName(Dosya)!);
        var gecici = Dosya + ".tmp";
        // Records are sorted by table, so the file content does not depend on dictionary order. If
        // this write fails, the real file is left as it was.
        File.WriteAllText(gecici, JsonSerializer.Serialize(guncel.Values.OrderBy(k => k.Tablo).ToList(), Json));
        File.Move(gecici, Dosya, overwrite: true);
    }

    /// <summary>true = biçim TANINIYOR. false = bozuk/eski sınıf; güvenilmez kanıt TOPLAMAZ.</summary>
    private bool TryOku(out IReadOnlyDictionary<string, LogoTabloIdKaniti> harita)
    {
        harita = Bos();
        // A missing file counts as a readable, empty store, so the first Kaydet can create it.
        if (!File.Exists(Dosya)) return true; // hiç kanıt yok: biçim sorun değil
        try
        {
            var liste = JsonSerializer.Deserialize<List<LogoTabloIdKaniti>>(File.ReadAllText(Dosya), Json);
            // A JSON literal null deserializes to null and is treated as unreadable.
            if (liste == null) return false;
            var d = new Dictionary<string, LogoTabloIdKaniti>(StringComparer.OrdinalIgnoreCase);
            foreach (var k in liste)
            {
                // Invalid records are skipped silently instead of failing the whole file, so the
                // file still reads as true and the next write drops them.
                if (k?.Tablo == null || LogoGecmis.DefterTablosu(k.Tablo) == null) continue;
                if (LogoGecmis.TabloId(k.Tablo) is { } sabit && sabit != k.TabloId) continue;
                d[k.Tablo.Trim().ToUpperInvariant()] = k;
            }
            harita = d;
            return true;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException) { return false; }

    }
    private static Dictionary<string, LogoTabloIdKaniti> Bos() => new(StringComparer.OrdinalIgnoreCase);
}
