namespace TcmbKur.Core.Data;

/// <summary>SQL Server kimlik doğrulama türü.</summary>
public enum SqlKimlik
{
    /// <summary>
    /// Windows uses integrated security; SqlSunucusu needs a user name and password.
    /// </summary>
    Windows,
    SqlSunucusu
}
