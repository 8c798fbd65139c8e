/*
 * Finds local SQL Server instances by reading the instance names stored under the LocalMachine
 * registry key, in both the 64-bit and 32-bit views, and turns them into server names. The default
 * instance becomes "." and a named one becomes ".\name". Blank names are skipped, duplicates are
 * dropped ignoring case, and "." always sorts first.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace TcmbKur.Core.Data;

public static class SqlOrnekKesfi
{
    public const string VarsayilanOrnek = "MSSQLSERVER";
    private const string AnahtarYolu = @"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL";
    public static IReadOnlyList<string> SunucuAdlari(IEnumerable<string> ornekAdlari)
    {
        var adlar = new List<string>();
        foreach (var ham in ornekAdlari ?? System.Array.Empty<string>())
        {
            var ornek = (ham ?? string.Empty).Trim();
            if (ornek.Length == 0)
            {
                continue;
            }
            var sunucu = ornek.Equals(VarsayilanOrnek, System.StringComparison.OrdinalIgnoreCase)
                ? "."
                : @".\" + ornek;
            if (!adlar.Contains(sunucu, System.StringComparer.OrdinalIgnoreCase))
            {
                adlar.Add(sunucu);
            }
        }
        // Example: the input MSSQLSERVER, sqlexpress, SQLEXPRESS yields ".", ".\sqlexpress". The
        // later case variant was already dropped as a duplicate, and every name other than "."
        // follows in ordinal ignore-case order.
        adlar.Sort((a, b) => a == "."
            ? (b == "." ? 0 : -1)
            : b == "." ? 1 : string.Compare(a, b, System.StringComparison.OrdinalIgnoreCase));
        return adlar;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static IReadOnlyList<string> YerelSunucular()
    {
        var ornekler = new List<string>();
        // Both views are read so that names recorded under either one are found. An instance seen
        // in both is merged by SunucuAdlari. A failure in one view is swallowed, so the other view
        // is still tried.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var anahtar = root.OpenSubKey(AnahtarYolu);
                if (anahtar is not null)
                {
                    ornekler.AddRange(anahtar.GetValueNames());
                }
            }
            catch { /* kayıt defteri veya bileşen algılanamadı */ }
        }
        return SunucuAdlari(ornekler);
    }
}
