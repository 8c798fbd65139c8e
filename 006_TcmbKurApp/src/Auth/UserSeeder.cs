using TcmbKur.Core.Domain;
using TcmbKur.Core.Security;

namespace TcmbKur.App.Auth;

/// <summary>
/// Kullanıcı tablosu boşsa varsayılan admin hesabını oluşturur (admin/admin, ilk girişte
/// parola değişimi zorunlu).
/// </summary>
public sealed class UserSeeder
{
    private readonly AppUserRepository _users;

    public UserSeeder(AppUserRepository users) => _users = users;

    /// <summary>
    /// Runs only when the table has no rows. Any existing account, even an inactive one, prevents
    /// seeding. MustChangePassword true is what IlkGirisMi recognizes as first setup.
    /// </summary>
    public void SeedIfEmpty()
    {
        if (_users.Count() != 0) return;

        _users.Insert(new AppUser
        {
            Id = Guid.NewGuid(),
            Username = "admin",
            PasswordHash = PasswordHasher.Hash("admin"),
            Role = "Admin",
            IsActive = true,
            MustChangePassword = true,
            CreatedUtc = DateTime.UtcNow,
        });
    }

}
