namespace TcmbKur.Core.Data;

/// <summary>Uygulama veritabanının bağlantı dizesi.</summary>
public sealed class DbOptions
{
    /// <summary>
    /// This form leaves the connection string empty until the property is set.
    /// </summary>
    public DbOptions() { }

    public DbOptions(string connectionString) => ConnectionString = connectionString;

    public string ConnectionString { get; set; } = "";
}
