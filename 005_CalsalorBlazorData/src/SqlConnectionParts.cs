namespace Calsalor.Blazor.Data;

///--------------------------------------------------------------------------
/// <summary>
/// Represents the individual components of a SQL Server connection string.
/// </summary>
/// <param name="Server">
/// The SQL Server instance name or IP address
/// </param>
/// <param name="Port">The TCP port (null = default 1433)</param>
/// <param name="Database">The database name</param>
/// <param name="AuthMode">Windows or SQL authentication mode</param>
/// <param name="Username">SQL login username (null-safe when Windows authentication)</param>
/// <param name="Password">SQL login password (null-safe when Windows authentication)</param>
/// <param name="Encrypt">Whether to enforce TLS encryption</param>
/// <param name="TrustServerCertificate">Whether to accept a self-signed server certificate</param>
/// <param name="ConnectTimeout">Connection timeout in seconds (null = driver default)</param>
///--------------------------------------------------------------------------
public sealed record SqlConnectionParts(
    string Server,
    int? Port,
    string Database,
    SqlAuthMode AuthMode,
    string Username,
    string Password,
    bool Encrypt,
    bool TrustServerCertificate,
    int? ConnectTimeout)
{
    ///---------------------------------------------------------------------------
    /// <summary>
    /// Gets an empty connection parts instance with default values.
    /// </summary>
    ///---------------------------------------------------------------------------
    public static SqlConnectionParts Empty => new SqlConnectionParts(
        Server: string.Empty,
        Port: null,
        Database: string.Empty,
        AuthMode: SqlAuthMode.Windows,
        Username: null,
        Password: null,
        Encrypt: true,
        TrustServerCertificate: true,
        ConnectTimeout: null);
}
