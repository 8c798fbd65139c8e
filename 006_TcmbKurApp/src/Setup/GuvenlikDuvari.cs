/*
 * Manages an inbound TCP firewall rule for one port by building netsh advfirewall argument strings
 * and running them through an IProcessRunner. Ac adds the rule and Kaldir deletes it, and Uygula
 * chooses between them from ErisimTuru. Each returns a success flag and a message that Aciklama
 * builds from the CommandResult, while VarMi checks presence with the show command. Every argument
 * builder takes the name from KuralAdi, so add, delete and show address the same rule; for
 * example, port 8080 gives ERP TcmbKur (TCP 8080).
 */
using System.Globalization;
using System.Runtime.Versioning;

namespace TcmbKur.App.Setup;

/// <summary>TcmbKur servisinin portu için gelen-TCP güvenlik duvarı kuralı.</summary>
/// <remarks>
/// Ağ üzerindeki istemcilerin bu makineden TCMB kurunu çekebilmesi için yerel-ağ erişimi açar.
/// Yazma için yönetici yetkisi gerekir. Sahneyi doğrulamak ve söküm için kuralın varlığını okur.
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed class GuvenlikDuvari
{
    private readonly IProcessRunner _runner;

    private const string Netsh = "netsh";

    public GuvenlikDuvari(IProcessRunner runner)
    {
        _runner = runner;
    }

    public GuvenlikDuvari() : this(new DefaultProcessRunner())
    {
    }

    /// <summary>Kural adı. Adı taşınan portla türetmek, çakışmayı önler.</summary>
    public static string KuralAdi(int port) =>
        string.Create(CultureInfo.InvariantCulture, $"ERP TcmbKur (TCP {port})");

    /// <remarks>
    /// Profil <c>domain,private</c>: kurumsal ağ (etki alanı) + ev/ofis (özel). <c>Herkese açık</c>
    /// profil kasten dışarıda bırakıldı.
    /// </remarks>
    public static string EkleArgs(int port) => string.Create(
        CultureInfo.InvariantCulture,
        $"advfirewall firewall add rule name=\"{KuralAdi(port)}\" dir=in action=allow " +
        $"protocol=TCP localport={port} profile=domain,private " +
        $"description=\"Logo TCMB Kur - yerel ag erisimi (TcmbKur)\"");

    /// <summary>
    /// Matches on both name and port, so only the rule EkleArgs built for that port is deleted.
    /// </summary>
    public static string SilArgs(int port) => string.Create(
        CultureInfo.InvariantCulture,
        $"advfirewall firewall delete rule name=\"{KuralAdi(port)}\" protocol=TCP localport={port}");

    /// <summary>
    /// Only the name is given here, and VarMi checks the output for the no-match text.
    /// </summary>
    public static string GosterArgs(int port) => string.Create(
        CultureInfo.InvariantCulture,
        $"advfirewall firewall show rule name=\"{KuralAdi(port)}\"");

    /// <summary>Kullanıcıya açıklama: sebep yönetici yetkisi mi, grup ilkesi mi ayrıştırılsın.</summary>
    public static string Aciklama(bool ekle, int port, CommandResult r)
    {
        // netsh may report on either stream, so both are joined and searched together.
        var metin = (r.StdOut + " " + r.StdErr).Trim();
        var kural = KuralAdi(port);

        // This is checked before Success so that a delete failing only because the rule is absent
        // reports that it was already gone. Kaldir counts that case as success too.
        if (!ekle && !r.Success && EslesenKuralYok(metin))
            return $"“{kural}” kuralı zaten yoktu.";

        if (r.Success)
            return ekle ? $"“{kural}” kuralı açıldı (Etki Alanı + Özel profil)."
                        : $"“{kural}” kuralı kaldırıldı.";

        // For a permission failure, the message includes the exact command to run in an elevated
        // console, built by the same argument builder that was tried.
        if (YetkiSorunu(r, metin))
            return "Güvenlik duvarı kuralı yazılamadı: yönetici yetkisi gerekiyor. " +
                   "Yönetici olarak açılmış bir konsolda: " +
                   "netsh " + (ekle ? EkleArgs(port) : SilArgs(port));

        if (metin.Contains("group policy", StringComparison.OrdinalIgnoreCase) ||
            metin.Contains("grup ilkesi", StringComparison.OrdinalIgnoreCase))
            return "Güvenlik duvarı kuralı grup ilkesiyle yönetiliyor; kuralı etki alanı yöneticisi " +
                   $"tanımlamalı: TCP {port} gelen, Etki Alanı + Özel profil.";

        // As a fallback, the message gives the exit code, netsh's own text (or a fixed note when
        // both streams were empty) and the command to run by hand.
        return $"Güvenlik duvarı kuralı yazılamadı (çıkış kodu {r.ExitCode}). " +
               (metin.Length > 0 ? metin : "netsh bir açıklama döndürmedi.") +
               " Elle: netsh " + (ekle ? EkleArgs(port) : SilArgs(port));
    }

    /// <summary>
    /// Recognizes the no-match message in English and Turkish wording, and treats null as empty.
    /// </summary>
    public static bool EslesenKuralYok(string metin) =>
        (metin ?? "").Contains("No rules match", StringComparison.OrdinalIgnoreCase) ||
        (metin ?? "").Contains("Bu ölçütlerle eşleşen kural yok", StringComparison.OrdinalIgnoreCase) ||
        (metin ?? "").Contains("eşleşen kural yok", StringComparison.OrdinalIgnoreCase);

    public static bool YetkiSorunu(CommandResult r, string metin)
    {
        var m = metin ?? "";
        // Exit code 5 alone counts as a permission problem, as do the elevation and access-denied
        // texts in English and in Turkish, with or without diacritics.
        return r.ExitCode == 5
            || m.Contains("requested operation requires elevation", StringComparison.OrdinalIgnoreCase)
            || m.Contains("Access is denied", StringComparison.OrdinalIgnoreCase)
            || m.Contains("Erişim engellendi", StringComparison.OrdinalIgnoreCase)
            || m.Contains("Erisim engellendi", StringComparison.OrdinalIgnoreCase);
    }

    public bool Ac(int port, out string aciklama)
    {
        var r = _runner.Run(Netsh, EkleArgs(port));
        aciklama = Aciklama(true, port, r);
        return r.Success;
    }

    public bool Kaldir(int port, out string aciklama)
    {
        var r = _runner.Run(Netsh, SilArgs(port));
        aciklama = Aciklama(false, port, r);
        // Önceden yoksa istenen son durum zaten doğru; ikinci kez kaldırmak hata sayılmaz.
        return r.Success || EslesenKuralYok((r.StdOut + " " + r.StdErr).Trim());
    }

    public bool VarMi(int port)
    {
        try
        {
            var r = _runner.Run(Netsh, GosterArgs(port));
            // The show command can exit successfully yet print the no-match text, so both
            // conditions must hold before the rule counts as present.
            return r.Success && !EslesenKuralYok((r.StdOut + " " + r.StdErr).Trim());
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any runner failure other than cancellation, such as a process that cannot start, is
            // reported as no rule; cancellation still propagates.
            return false;
        }
    }

    /// <summary>Sahne adımına tek çağrı noktası: erişim türüne göre yaz ya da sil.</summary>
    public (bool Ok, string Aciklama) Uygula(ErisimTuru tur, int port)
    {
        // Only YerelAg opens the port; every other access type removes the rule.
        return tur == ErisimTuru.YerelAg ? (Ac(port, out var a), a) : (Kaldir(port, out var b), b);
    }
}

/// <summary>Bir komutu çalıştırıp çıkış kodunu ve çıktısını döndürür (testlerde yerine sahtesi konur).</summary>
public interface IProcessRunner
{
    CommandResult Run(string fileName, string arguments);
}

public readonly record struct CommandResult(int ExitCode, string StdOut, string StdErr)
{
    public bool Success => ExitCode == 0;
}

public sealed class DefaultProcessRunner : IProcessRunner
{
    public CommandResult Run(string fileName, string arguments)
    {
        var psi = new System.Diagnostics.ProcessStartInfo(fileName, arguments)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // Process.Start can return null, and that case throws instead of yielding a CommandResult.
        using var p = System.Diagnostics.Process.Start(psi)
                      ?? throw new InvalidOperationException("Süreç başlatılamadı: " + fileName);
        // Both streams are read to the end before WaitForExit, so the result holds the full output
        // and the final exit code.
        var stdout = p.StandardOutput.ReadToEnd();
        var stderr = p.StandardError.ReadToEnd();
        p.WaitForExit();
        return new CommandResult(p.ExitCode, stdout, stderr);
    }
}
