/*
 * Drives one named Windows service through sc.exe and translates exit codes and text output into
 * states and messages. Every action goes through Sc, which runs sc.exe synchronously and returns
 * the exit code with the combined output. Durum parses that text, while Baslat and Durdur map the
 * codes. A separate helper scans active TCP listeners for a free port.
 */
using System.Diagnostics;

namespace Erp.Ajan.Servis;

/// <summary>Windows hizmeti yönetimi sc.exe üzerinden. Çağıran taraf yönetici haklarıyla başlatmalı.</summary>
public sealed class WindowsServisi
{
    public WindowsServisi(string servisAdi) => Ad = servisAdi;
    public string Ad { get; }

    public ServisDurumu Durum()
    {
        var (kod, cikti) = Sc("query", Ad);
        // Code 1060 is checked before any text parsing.
        if (kod == 1060) // ERROR_SERVICE_DOES_NOT_EXIST
            return ServisDurumu.Yok;
        return DurumCoz(cikti);
    }

    public (bool Basarili, string Mesaj) Baslat() => Sonuc(Sc("start", Ad));
    public (bool Basarili, string Mesaj) Durdur() => Sonuc(Sc("stop", Ad));

    internal static ServisDurumu DurumCoz(string cikti)
    {
        // State words are tested in this order. Output containing none of them, such as an
        // exception message returned with code -1, gives Bilinmiyor.
        if (cikti.Contains("RUNNING", StringComparison.Ordinal)) return ServisDurumu.Calisiyor;
        if (cikti.Contains("STOPPED", StringComparison.Ordinal)) return ServisDurumu.Durdu;
        if (cikti.Contains("START_PENDING", StringComparison.Ordinal)) return ServisDurumu.Baslatiliyor;
        if (cikti.Contains("STOP_PENDING", StringComparison.Ordinal)) return ServisDurumu.Durduruluyor;
        return ServisDurumu.Bilinmiyor;
    }

    /// <summary>
    /// Codes 1056 and 1062 count as success because the service is already in the requested state.
    /// Unknown codes return the trimmed sc.exe output as the message.
    /// </summary>
    private static (bool, string) Sonuc((int kod, string cikti) r) => r.kod switch
    {
        0 => (true, "Tamam"),
        5 => (false, "Yetki yok: bu işlem yönetici hakkı ister."),
        1056 => (true, "Servis zaten çalışıyor."),
        1062 => (true, "Servis zaten durmuş."),
        1060 => (false, "Servis kurulu değil."),
        _ => (false, r.cikti.Trim()),
    };

    private static (int kod, string cikti) Sc(params string[] arg)
    {
        try
        {
            var psi = new ProcessStartInfo("sc.exe")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            foreach (var a in arg)
                psi.ArgumentList.Add(a ?? "");
            using var p = Process.Start(psi)!;
            var cikti = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit(15000);
            return (p.ExitCode, cikti);
        }
        catch (Exception ex)
        {
            // A launch failure becomes code -1, which Sonuc reports as a failure carrying the
            // exception message.
            return (-1, ex.Message);
        }
    }
}

public static class PortKontrol
{
    public static bool Dolu(int port) =>
        System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties()
            .GetActiveTcpListeners().Any(e => e.Port == port);

    /// <summary>bas'tan yukarı doğru inceleyerek ilk boş portu döndürür.</summary>
    public static int IlkBos(int bas, int ust = 65000)
    {
        // Checks each port from bas through ust inclusive, re-reading the listener table each
        // time. For example, IlkBos(5000) with only 5000 taken returns 5001.
        for (int p = bas; p <= ust; p++)
            if (!Dolu(p)) return p;
        throw new InvalidOperationException("Boş port bulunamadı.");
    }

    /// <summary>
    /// 0.0.0.0 varsayılan dinleme adresi değil; biri bilinçli olarak seçtiyse LAN'dan erişim
    /// bilinçli olmalı, sessizce değil.
    /// </summary>
    public static bool YerelMi(System.Net.IPAddress a) => a is not null && System.Net.IPAddress.IsLoopback(a);
}
