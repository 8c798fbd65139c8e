/*
 * Reads and writes rows of dbo.TCMBKUR_AppUser through SqlHelper using parameterized SQL, and
 * turns each selected row into an AppUser by column position. The login flow looks a user up by
 * name and then calls RecordFailedLogin or RecordSuccessfulLogin. Those two keep the failure
 * counter and the lock time inside single UPDATE statements, so the stored count and the database
 * clock decide the outcome. The recovery and seeding code build on Count, Insert and the
 * single-column setters.
 */
using Microsoft.Data.SqlClient;
using TcmbKur.Core.Data;
using TcmbKur.Core.Domain;

namespace TcmbKur.App.Auth;

public sealed class AppUserRepository
{
    private readonly SqlHelper _sql;

    private const string SelectCols = "Id, Username, PasswordHash, Role, IsActive, MustChangePassword, FailedLoginCount, LockedUntilUtc, LastLoginUtc, CreatedUtc";

    public AppUserRepository(SqlHelper sql) => _sql = sql;

    public AppUser? GetByUsername(string username)
    {
        // The CI_AS collation makes the name match case-insensitive, so "Admin" and "admin" find
        // the same row.
        var rows = _sql.Query(
            @"SELECT Id, Username, PasswordHash, Role, IsActive, MustChangePassword, FailedLoginCount, LockedUntilUtc, LastLoginUtc, CreatedUtc FROM dbo.TCMBKUR_AppUser WHERE Username = @username COLLATE SQL_Latin1_General_CP1_CI_AS",
            Map,
            ("@username", username));
        // A missing user yields null rather than an exception; if several rows matched, only the
        // first would be returned.
        return rows.Count > 0 ? rows[0] : null;
    }

    public AppUser? GetById(Guid id)
    {
        var rows = _sql.Query(
            @"SELECT Id, Username, PasswordHash, Role, IsActive, MustChangePassword, FailedLoginCount, LockedUntilUtc, LastLoginUtc, CreatedUtc FROM dbo.TCMBKUR_AppUser WHERE Id = @id",
            Map,
            ("@id", id));
        return rows.Count > 0 ? rows[0] : null;
    }

    /// <summary>
    /// Rows come back sorted by Username, as the user list shows them.
    /// </summary>
    public IReadOnlyList<AppUser> GetAll() =>
        _sql.Query(
            @"SELECT Id, Username, PasswordHash, Role, IsActive, MustChangePassword, FailedLoginCount, LockedUntilUtc, LastLoginUtc, CreatedUtc FROM dbo.TCMBKUR_AppUser ORDER BY Username",
            Map);

    /// <summary>
    /// UserSeeder seeds only when this is zero, and Kurtarma.IlkGirisMi treats a first setup as
    /// exactly one row.
    /// </summary>
    public int Count() =>
        _sql.ExecuteScalar<int>("SELECT COUNT(*) FROM dbo.TCMBKUR_AppUser");

    /// <summary>
    /// Every column is written explicitly, so the caller must fill Id and CreatedUtc; the counter
    /// and timestamps take whatever the AppUser instance holds.
    /// </summary>
    public void Insert(AppUser user)
    {
        _sql.Execute(
            @"INSERT INTO dbo.TCMBKUR_AppUser
    (Id, Username, PasswordHash, Role, IsActive, MustChangePassword, FailedLoginCount, LockedUntilUtc, LastLoginUtc, CreatedUtc)
VALUES
    (@id, @username, @passwordHash, @role, @isActive, @mustChange, @failedCount, @lockedUntil, @lastLogin, @createdUtc)",
            ("@id", user.Id),
            ("@username", user.Username),
            ("@passwordHash", user.PasswordHash),
            ("@role", user.Role),
            ("@isActive", user.IsActive),
            ("@mustChange", user.MustChangePassword),
            ("@failedCount", user.FailedLoginCount),
            ("@lockedUntil", user.LockedUntilUtc),
            ("@lastLogin", user.LastLoginUtc),
            ("@createdUtc", user.CreatedUtc));
    }

    /// <summary>
    /// The hash argument must already be a PasswordHasher.Hash result; passing false for mustChange
    /// clears the forced-change flag.
    /// </summary>
    public void UpdatePassword(Guid id, string hash, bool mustChange)
    {
        _sql.Execute(
            @"UPDATE dbo.TCMBKUR_AppUser SET PasswordHash = @hash, MustChangePassword = @mustChange WHERE Id = @id",
            ("@hash", hash),
            ("@mustChange", mustChange),
            ("@id", id));
    }

    public void SetActive(Guid id, bool isActive)
    {
        _sql.Execute(
            @"UPDATE dbo.TCMBKUR_AppUser SET IsActive = @isActive WHERE Id = @id",
            ("@isActive", isActive),
            ("@id", id));
    }

    public void SetRole(Guid id, string role)
    {
        _sql.Execute(
            @"UPDATE dbo.TCMBKUR_AppUser SET Role = @role WHERE Id = @id",
            ("@role", role),
            ("@id", id));
    }

    /// <summary>
    /// FailedLoginCount + 1 on the right side reads the old value. For example, a stored count of 4
    /// becomes 5 and sets the lock to now plus 15 minutes. The count is not reset when the lock
    /// expires, so each later failure at 5 or more renews the 15-minute lock.
    /// </summary>
    public void RecordFailedLogin(Guid id)
    {
        _sql.Execute(
            @"UPDATE dbo.TCMBKUR_AppUser
SET FailedLoginCount = FailedLoginCount + 1,
    LockedUntilUtc = CASE
        WHEN FailedLoginCount + 1 >= 5
        THEN DATEADD(MINUTE, 15, SYSUTCDATETIME())
        ELSE LockedUntilUtc
    END
WHERE Id = @id",
            ("@id", id));
    }

    /// <summary>
    /// Clears the counter and lock together, so the next failure starts again from 1.
    /// Kurtarma.Uygula also calls this to unlock an account.
    /// </summary>
    public void RecordSuccessfulLogin(Guid id)
    {
        _sql.Execute(
            @"UPDATE dbo.TCMBKUR_AppUser
SET FailedLoginCount = 0,
    LockedUntilUtc   = NULL,
    LastLoginUtc     = SYSUTCDATETIME()
WHERE Id = @id",
            ("@id", id));
    }

    public void Delete(Guid id)
    {
        _sql.Execute(
            @"DELETE FROM dbo.TCMBKUR_AppUser WHERE Id = @id",
            ("@id", id));
    }

    /// <summary>
    /// The ordinals 0–9 follow the SELECT column order used by every query above; reordering either
    /// side breaks the mapping. The two nullable timestamps are checked with IsDBNull before they
    /// are read.
    /// </summary>
    private static AppUser Map(System.Data.IDataRecord r) => new AppUser
    {
        Id = r.GetGuid(0),
        Username = r.GetString(1),
        PasswordHash = r.GetString(2),
        Role = r.GetString(3),
        IsActive = r.GetBoolean(4),
        MustChangePassword = r.GetBoolean(5),
        FailedLoginCount = r.GetInt32(6),
        LockedUntilUtc = r.IsDBNull(7) ? null : r.GetDateTime(7),
        LastLoginUtc = r.IsDBNull(8) ? null : r.GetDateTime(8),
        CreatedUtc = r.GetDateTime(9),
    };
}
