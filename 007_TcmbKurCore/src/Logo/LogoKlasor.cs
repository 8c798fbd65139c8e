/*
 * Tells whether a folder looks like a Logo program folder and lists likely install folders. Incele
 * resolves the path, checks three marker files, reads the main program's version resource and
 * records a note for each missing file. Adaylar looks under a LOGO folder at every ready
 * fixed-drive root and Program Files folder, and keeps the folders that hold a marker. Both
 * methods use the same file-name constants.
 */
using System.Diagnostics;

namespace TcmbKur.Core.Logo;

/// <summary>Bir Logo program klasörünün incelemesi. Urun/Surum ana programın sürüm bilgisidir.</summary>
public sealed record LogoKlasorBilgisi(string Yol, bool Var, bool LogoKlasoru, string? Urun, string? Surum, bool DbCfgVar, IReadOnlyList<string> Notlar);

/// <summary>Logo program klasörünü tanır: LOGODB.CFG, LOBJECTS.DLL ve ana program (LOGO.EXE).</summary>
public static class LogoKlasor
{
    public const string DbCfg = "LOGODB.CFG", Nesneler = "LOBJECTS.DLL", Program = "LOGO.EXE";

    public static LogoKlasorBilgisi Incele(string? yol)
    {
        var notlar = new List<string>();
        // Null or blank input returns a not-found result with a note, without touching the disk.
        if (string.IsNullOrWhiteSpace(yol)) return new("", false, false, null, null, false, ["Klasör seçilmedi."]);
        string tam;
        // Surrounding quotes are removed so a pasted "C:\LOGO" works, and relative paths resolve
        // against the current directory; only these three path errors become "Geçersiz yol", and
        // any other exception propagates.
        try { tam = Path.GetFullPath(yol.Trim().Trim('"')); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        { return new(yol, false, false, null, null, false, ["Geçersiz yol."]); }
        if (!Directory.Exists(tam)) return new(tam, false, false, null, null, false, ["Klasör bulunamadı."]);

        var dbCfg = File.Exists(Path.Combine(tam, DbCfg));
        var nesne = File.Exists(Path.Combine(tam, Nesneler));
        var exe = Path.Combine(tam, Program);
        string? urun = null, surum = null;
        if (File.Exists(exe))
        {
            // ProductName is kept only when non-blank; ProductVersion is used first, and
            // FileVersion when ProductVersion is null.
            var v = FileVersionInfo.GetVersionInfo(exe);
            urun = string.IsNullOrWhiteSpace(v.ProductName) ? null : v.ProductName.Trim();
            surum = v.ProductVersion ?? v.FileVersion;
        }
        else notlar.Add($"{Program} yok.");
        if (!dbCfg) notlar.Add($"{DbCfg} yok.");
        if (!nesne) notlar.Add($"{Nesneler} yok.");
        // LogoKlasoru is true when either LOGODB.CFG or LOBJECTS.DLL exists; the exe alone is not
        // enough, and it only adds the version.
        return new(tam, true, dbCfg || nesne, urun, surum, dbCfg, notlar);
    }

    /// <summary>Bilinen kurulum yerlerinde Logo klasörü görünen alt klasörler.</summary>
    public static IReadOnlyList<string> Adaylar()
    {
        var kokler = new List<string>();
        foreach (var d in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady))
            kokler.Add(d.RootDirectory.FullName);
        foreach (var ozel in new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles })
            if (Environment.GetFolderPath(ozel) is { Length: > 0 } p) kokler.Add(p);
        var adaylar = new List<string>();
        foreach (var kok in kokler.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var logo = Path.Combine(kok, "LOGO");
            if (!Directory.Exists(logo)) continue;
            IEnumerable<string> alt;
            // The LOGO folder itself is added so a flat install counts; only one level of
            // subfolders is searched, and ToList runs the listing inside the try so access errors
            // skip that root.
            try { alt = Directory.EnumerateDirectories(logo).Prepend(logo).ToList(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            // Same marker rule as LogoKlasoru in Incele.
            adaylar.AddRange(alt.Where(a => File.Exists(Path.Combine(a, DbCfg)) || File.Exists(Path.Combine(a, Nesneler))));
        }
        return adaylar.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }
}
