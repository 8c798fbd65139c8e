namespace TcmbKur.App.Services
{
    /// <summary>Günlük dosyalarının salt okunur okunması.</summary>
    public static class GunlukOkuyucu
    {
        public const int VarsayilanSatir = 300;

        /// <summary>Varsayılan günlük klasörü: <c>AppContext.BaseDirectory/logs</c>.</summary>
        public static string Klasor => System.IO.Path.Combine(AppContext.BaseDirectory, "logs");

        /// <summary>Tüm satırları belleğe alınmadan, TextReader'dan sonda <paramref name="enFazla"/> satır okunur. Verilirse yalnızca içinde <paramref name="ara"/> geçen satırlar sayılır (büyük/küçük harf duyarsız).</summary>
        public static IReadOnlyList<string> SonSatirlar(System.IO.TextReader okuyucu, int enFazla, string? ara = null)
        {
            var halka = new LinkedList<string>();
            while (okuyucu.ReadLine() is { } satir)
            {
                // A null or blank ara means no filter. With a filter, enFazla counts matching
                // lines only.
                if (!string.IsNullOrWhiteSpace(ara) && !satir.Contains(ara, StringComparison.OrdinalIgnoreCase))
                    continue;

                halka.AddLast(satir);
                if (halka.Count > enFazla)
                    halka.RemoveFirst();
            }
            return halka.ToArray();
        }

        /// <summary>Bir kaynağın dosya kümesi (en yeni önce). Klasör yoksa veya okunamazsa boş.</summary>
        public static IReadOnlyList<System.IO.FileInfo> Dosyalar(GunlukKaynagi kaynak)
        {
            try
            {
                var dizin = new System.IO.DirectoryInfo(kaynak.Klasor ?? Klasor);
                // Files are ordered newest first by LastWriteTimeUtc. A missing folder gives an
                // empty list, not an exception.
                return dizin.Exists ? dizin.GetFiles(kaynak.Desen).OrderByDescending(f => f.LastWriteTimeUtc).ToArray() : Array.Empty<System.IO.FileInfo>();
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
            {
                return Array.Empty<System.IO.FileInfo>();
            }
        }

        /// <summary>Bir dosyanın son satırları, dosyayı kilitlemeden okunur (başka bir süreç yazıyor olabilir).</summary>
        public static IReadOnlyList<string> Oku(System.IO.FileInfo dosya, int enFazla, string? ara = null)
        {
            // FileShare.ReadWrite lets the file open while another process holds it for writing. A
            // missing file still throws.
            using var akis = new System.IO.FileStream(dosya.FullName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
            using var okuyucu = new System.IO.StreamReader(akis);
            return SonSatirlar(okuyucu, enFazla, ara);
        }
    }
}
