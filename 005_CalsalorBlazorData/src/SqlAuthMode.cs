namespace Calsalor.Blazor.Data;

/// <summary>Authentication mode used when connecting to the database.</summary>
public enum SqlAuthMode
{
    /// <summary>Windows / integrated authentication.</summary>
    Windows,

    /// <summary>SQL Server username and password authentication.</summary>
    Sql
}
