/*
 * Recovers access from the command line. Run reads the target username and optional password
 * through ParseArgs, builds configuration from JSON files and environment variables, and asks
 * KurulumDurumu whether a connection string is ready. When none is ready, YapilandirilmamisAnlat
 * prints guidance that includes the browser address from KurulumAdresiUret, and the process exits
 * with 2. Otherwise the user is created or repaired through AppUserRepository with a hashed
 * temporary password, which is printed once. The exit code is 0 on success and 1 when any step
 * throws.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using TcmbKur.App.Auth;
using TcmbKur.Core.Data;
using TcmbKur.Core.Domain;
using TcmbKur.Core.Security;

namespace TcmbKur.App.Setup;

/// <summary>
/// "TcmbKur.App.exe reset-admin [kullanıcı] [--password xxx]" — kurtarma komutu:
/// hedef kullanıcı (varsayılan <c>admin</c>) bulunamazsa Admin rolüyle geçici parolayla
/// oluşturulur; varsa parolası geçici yapılır, kilidi açılır, hesap etkinleştirilir ve rolü
/// Admin yapılır (her zaman <c>MustChangePassword=1</c>). Uygulama henüz bir veritabanına
/// bağlı değilse kurulumun nasıl tamamlanacağını anlatır.
/// </summary>
public static class AdminReset
{
    public const string Komut = "reset-admin";

    /// <summary>
    /// Only the first argument is checked, case-insensitively; ParseArgs reads the rest.
    /// </summary>
    public static bool IsCommand(string[] args) =>
        args.Length > 0 && string.Equals(args[0], Komut, StringComparison.OrdinalIgnoreCase);

    public static int Run(string[] args)
    {
        try
        {
            // UTF-8 output lets the non-ASCII text in the messages print correctly, and a console
            // that refuses the change must not stop the reset.
            try { Console.OutputEncoding = Encoding.UTF8; } catch { /* sessiz */ }

            var (kullanici, parola) = ParseArgs(args);
            var cfg = BuildConfiguration(args);
            var durum = KurulumDurumu.Coz(cfg.GetConnectionString("TcmbKur"));
            if (!durum.Hazir)
            {
                YapilandirilmamisAnlat(cfg, durum.Not);
                return 2;
            }

            // The null-forgiving operator relies on Hazir meaning a connection string was
            // resolved, so the repository is built only after that check.
            var users = new AppUserRepository(new SqlHelper(new DbOptions(durum.BaglantiDizesi!)));
            // A value given with --password is used verbatim; otherwise a random 12-character
            // password is generated. Only its hash is stored, and the plain text appears only on
            // the console.
            var geciciParola = parola ?? GeciciParola(12);
            var hash = PasswordHasher.Hash(geciciParola);

            // The lookup chooses between creating a new Admin and repairing the existing account,
            // and the same hash serves both branches.
            var mevcut = users.GetByUsername(kullanici);
            if (mevcut == null)
            {
                users.Insert(new AppUser
                {
                    Id = Guid.NewGuid(),
                    Username = kullanici,
                    PasswordHash = hash,
                    Role = "Admin",
                    IsActive = true,
                    MustChangePassword = true,
                    CreatedUtc = DateTime.UtcNow,
                });
                Console.WriteLine($"Kullanıcı oluşturuldu (Admin): {kullanici}");
            }
            else
            {
                users.UpdatePassword(mevcut.Id, hash, mustChange: true);
                users.SetActive(mevcut.Id, true);
                users.SetRole(mevcut.Id, "Admin");
                // Kilit ve başarısız giriş sayacı da temizlenir; aksi hâlde geçici parola
                // bir süre reddedilirdi.
                users.RecordSuccessfulLogin(mevcut.Id);
                Console.WriteLine($"Parola sıfırlandı, kilit açıldı, hesap aktif (Admin): {kullanici}");
            }

            Console.WriteLine($"Geçici parola: {geciciParola}");
            Console.WriteLine("İlk girişte yeni parola istenecek. Bu parolayı güvenli biçimde iletin.");
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"reset-admin başarısız: {ex.Message}");
            return 1;
        }
    }

    /// <summary>Argümanları ayıklar: ilk konumsal = kullanıcı adı, <c>--password</c> = parola.</summary>
    public static (string Kullanici, string? Parola) ParseArgs(string[] args)
    {
        var kullanici = "admin";
        string? parola = null;
        // Index 0 is the command itself, so parsing starts at 1. A later positional overrides an
        // earlier one, so reset-admin ali veli targets veli.
        for (var i = 1; i < args.Length; i++)
        {
            // A --password at the very end has no value to take. It falls through to the
            // unknown-option branch, and the password stays null.
            if (string.Equals(args[i], "--password", StringComparison.OrdinalIgnoreCase)
                && i + 1 < args.Length)
            {
                parola = args[++i];
            }
            else if (!args[i].StartsWith("--", StringComparison.Ordinal))
            {
                // Example: for reset-admin --env prod bob, the unknown option consumes prod and
                // the user becomes bob.
                kullanici = args[i].Trim();
            }
            else if (!args[i].Contains('='))
            {
                // Bilinmeyen bir seçeneğin değeri kullanıcı adı sanılmasın diye atlanır.
                if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
                    i++;
            }
        }

        // A positional that was only whitespace trims to empty and falls back to admin.
        if (kullanici.Length == 0)
            kullanici = "admin";
        return (kullanici, parola);
    }

    public static string GeciciParola(int uzunluk)
    {
        // Karışabilir karakterler (0/O, 1/l/I) elenmiş bir alfabe.
        const string alfabe = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnpqrstuvwxyz23456789";
        var chars = new char[uzunluk];
        // Each character is drawn independently and uniformly from the alphabet with the
        // cryptographic RandomNumberGenerator.GetInt32. A negative length makes the array
        // allocation throw.
        for (var i = 0; i < uzunluk; i++)
            chars[i] = alfabe[RandomNumberGenerator.GetInt32(alfabe.Length)];
        return new string(chars);
    }

    /// <summary>
    /// Sources added later override earlier ones, so environment variables win over both JSON
    /// files. The environment-specific file defaults to Production when ASPNETCORE_ENVIRONMENT is
    /// unset.
    /// </summary>
    private static IConfiguration BuildConfiguration(string[] args) =>
        new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true)
            .AddJsonFile($"appsettings.{Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") ?? "Production"}.json", optional: true)
            .AddEnvironmentVariables()
            .Build();

    /// <summary>
    /// Uygulama henüz bir veritabanına bağlı değilken kullanıcıya sebebi ve kurulumun
    /// tamamlanacağı adresi gösterir.
    /// </summary>
    private static void YapilandirilmamisAnlat(IConfiguration cfg, string? not)
    {
        var kurulum = KurulumAdresi(cfg);

        Console.Error.WriteLine("reset-admin yapılamadı: uygulama henüz bir veritabanına bağlı değil.");
        Console.Error.WriteLine("  Sebep: " + not);
        Console.Error.WriteLine("  Yapılacak: kurulumu tamamlayın — bu makinede tarayıcıdan");
        Console.Error.WriteLine("             " + kurulum);
        Console.Error.WriteLine("             adresini açın; SQL sunucusu ve Logo veritabanı orada sorulur.");
        Console.Error.WriteLine("  Servis durmuşsa önce başlatın:  sc start \"ERP TcmbKur\"");
        Console.Error.WriteLine("  Kurulum bittikten sonra parola sıfırlamak için bu komut ya da giriş");
        Console.Error.WriteLine("  ekranındaki \"Giriş yapamıyorum\" bağlantısı (/kurtarma) kullanılır.");
    }

    /// <summary>Tarayıcı adresi — bağlama "0.0.0.0"/"*" ise yerelden açılacağı için "127.0.0.1"e çevrilir.</summary>
    private static string KurulumAdresi(IConfiguration cfg)
    {
        // The Urls configuration key takes precedence over the ASPNETCORE_URLS variable.
        var dinleme = cfg["Urls"] ?? Environment.GetEnvironmentVariable("ASPNETCORE_URLS");
        return KurulumAdresiUret(dinleme);
    }

    public static string KurulumAdresiUret(string? dinleme)
    {
        var ilk = (dinleme ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault() ?? "";
        if (string.IsNullOrWhiteSpace(ilk))
            ilk = "http://127.0.0.1:5230";

        ilk = ilk.Replace("://+", "://127.0.0.1").Replace("://*", "://127.0.0.1");
        if (!Uri.TryCreate(ilk, UriKind.Absolute, out var tarayicilik))
            ilk = "http://127.0.0.1:5230";
        else if (tarayicilik.Host is "0.0.0.0" or "[::]" or "::")
            ilk = $"{tarayicilik.Scheme}://127.0.0.1:{tarayicilik.Port}";
        else
            ilk = $"{tarayicilik.Scheme}://{tarayicilik.Host}:{tarayicilik.Port}";

        return ilk.TrimEnd('/') + "/setup/index.html";
    }
}
