/*
 * Runs the user and log repositories against a local TdsSunucu server reached through SqlClient.
 * Each test instance gets its own temp folder, its own server and a TCMBKUR database, and the
 * constructor installs the schema before any test body runs. The user test goes through insert,
 * duplicate rejection, lockout, unlock, update and delete. The log test writes events through
 * DbLogSink and reads them back through AppLogRepository: filtered, paged, counted and purged.
 */
using Microsoft.Data.SqlClient;
using Serilog.Events;
using Serilog.Parsing;
using SqlServerStandIn;
using TcmbKur.App.Auth;
using TcmbKur.App.Logging;
using TcmbKur.Core.Data;
using TcmbKur.Core.Domain;

namespace TcmbKur.App.Tests;

/// <summary>Kullanıcı ve günlük tabloları, uygulamanın kendi depolarıyla SQL Server stand-in'i üzerinde.</summary>
public sealed class SqlStandInTests : IDisposable
{
    private readonly string _klasor = Directory.CreateTempSubdirectory("appsql-").FullName;
    private readonly TdsSunucu _sunucu;
    private readonly DbOptions _db;
    private readonly SqlHelper _sql;

    public SqlStandInTests()
    {
        _sunucu = new TdsSunucu(_klasor, "sa", "Uygulama.Parola1");
        // The application connects to TCMBKUR, but that database only exists after the CREATE
        // statement below runs over a connection without a database name.
        _db = new DbOptions(_sunucu.BaglantiDizesi("TCMBKUR"));
        // Program.CreateDatabaseIfPossible'ın master'a gönderdiği deyim
        new SqlHelper(new DbOptions(_sunucu.BaglantiDizesi())).Execute("IF DB_ID(N'TCMBKUR') IS NULL CREATE DATABASE [TCMBKUR]");
        _sql = new SqlHelper(_db);
        new SchemaInitializer(_sql).EnsureCreated();
    }

    public void Dispose()
    {
        // Pooled connections are cleared before the server is disposed, so no idle connection
        // stays open against it. A failed folder delete is swallowed so that cleanup cannot fail
        // the test.
        SqlConnection.ClearAllPools();
        _sunucu.Dispose();
        try { Directory.Delete(_klasor, true); } catch (IOException) { }
    }

    [Fact]
    public void Kullanici_eklenir_bes_hatali_giriste_kilitlenir_basarili_giriste_acilir()
    {
        var depo = new AppUserRepository(_sql);
        var u = new AppUser { Id = Guid.NewGuid(), Username = "Admin", PasswordHash = "h", Role = "Admin", CreatedUtc = DateTime.UtcNow };
        depo.Insert(u);
        // "admin" differs from the stored "Admin" only in case, yet the insert is expected to
        // throw, so usernames collide case-insensitively. The "ADMIN" lookup below relies on the
        // same rule.
        Assert.Throws<SqlException>(() => depo.Insert(new AppUser { Id = Guid.NewGuid(), Username = "admin", PasswordHash = "x", CreatedUtc = DateTime.UtcNow }));
        // Four failed logins leave the account unlocked. The fifth sets FailedLoginCount to 5 and
        // a lock about 15 minutes ahead, which is checked against a 14–16 minute window.
        for (int i = 0; i < 4; i++) depo.RecordFailedLogin(u.Id);
        Assert.Null(depo.GetByUsername("ADMIN")!.LockedUntilUtc);
        depo.RecordFailedLogin(u.Id);
        var kilitli = depo.GetById(u.Id)!;
        Assert.Equal(5, kilitli.FailedLoginCount);
        Assert.InRange(kilitli.LockedUntilUtc!.Value - DateTime.UtcNow, TimeSpan.FromMinutes(14), TimeSpan.FromMinutes(16));
        depo.RecordSuccessfulLogin(u.Id);
        depo.SetRole(u.Id, "Operator");
        depo.UpdatePassword(u.Id, "yeni", false);
        var acik = Assert.Single(depo.GetAll());
        // After a successful login the counter is back to 0 and the lock is cleared. The role and
        // password changes are stored without touching IsActive.
        Assert.Equal((0, (DateTime?)null, "Operator", "yeni", false, true), (acik.FailedLoginCount, acik.LockedUntilUtc, acik.Role, acik.PasswordHash, acik.MustChangePassword, acik.IsActive));
        Assert.NotNull(acik.LastLoginUtc);
        Assert.Equal(1, depo.Count());
        depo.Delete(u.Id);
        Assert.Equal(0, depo.Count());
    }

    [Fact]
    public void Gunluk_olaylari_yazilir_suzulur_sayfalanir_ve_temizlenir()
    {
        // Hazir is static, so it is set before any Emit. The Information event below is not
        // stored: only the six Warning and Error events are purged later (2 + 4).
        DbLogSink.Hazir = true;
        var hedef = new DbLogSink(_db);
        var t0 = new DateTimeOffset(2024, 5, 1, 8, 0, 0, TimeSpan.Zero);
        for (int i = 1; i <= 6; i++)
            hedef.Emit(new LogEvent(t0.AddMinutes(i), i % 2 == 0 ? LogEventLevel.Error : LogEventLevel.Warning,
                i == 3 ? new InvalidOperationException("bağlantı koptu") : null, new MessageTemplateParser().Parse("olay " + i), []));
        hedef.Emit(new LogEvent(t0, LogEventLevel.Information, null, new MessageTemplateParser().Parse("yazılmaz"), []));
        var depo = new AppLogRepository(_sql);
        // The Error events are 2, 4 and 6. Newest first, with arguments 1 and 5, the result is 4
        // then 2, so the first of the three is passed over.
        Assert.Equal(new[] { "olay 4", "olay 2" }, depo.GetPaged("Error", null, null, null, 1, 5).Select(e => e.Message));
        // "KOPTU" matches the exception text attached to event 3 despite the different case, and
        // the one-hour range contains all six events.
        var bulunan = Assert.Single(depo.GetPaged(null, "KOPTU", t0.UtcDateTime, t0.UtcDateTime.AddHours(1), 0, 10));
        Assert.Equal(("olay 3", t0.UtcDateTime.AddMinutes(3)), (bulunan.Message, bulunan.TimestampUtc));
        // Events fall at minutes 2, 3, 4 and 5 inside these bounds, yet the count is 3, so one
        // bound is exclusive.
        Assert.Equal(3, depo.Say(t0.UtcDateTime.AddMinutes(2), t0.UtcDateTime.AddMinutes(5)));
        // Purging before minute 3 removes the events at minutes 1 and 2. TumunuTemizle then
        // removes the remaining four.
        Assert.Equal(2, depo.Temizle(t0.UtcDateTime.AddMinutes(3)));
        Assert.Equal(4, depo.TumunuTemizle());
    }
}
