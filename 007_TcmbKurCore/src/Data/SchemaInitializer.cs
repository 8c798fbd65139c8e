/*
 * Reads the embedded resource whose name ends in Schema.sql, splits it into batches on GO lines,
 * and executes each batch separately. Each batch runs on its own SqlHelper connection.
 */
using System.Reflection;

namespace TcmbKur.Core.Data;

public sealed class SchemaInitializer
{
    private readonly SqlHelper _sql;

    public SchemaInitializer(SqlHelper sql)
    {
        _sql = sql;
    }

    public void EnsureCreated()
    {
        var script = ReadEmbeddedScript();
        foreach (var batch in script.Split(
                     ["\r\nGO", "\nGO", "\rGO"],
                     StringSplitOptions.RemoveEmptyEntries))
        {
            var b = batch.Trim();
            // Skips empty pieces, such as whitespace left after a final GO.
            if (string.IsNullOrWhiteSpace(b))
                continue;
            _sql.Execute(b);
        }
    }

    private static string ReadEmbeddedScript()
    {
        var asm = Assembly.GetExecutingAssembly();
        // First throws InvalidOperationException when no resource name matches; if several match,
        // the first one listed is used.
        var resource = asm.GetManifestResourceNames()
            .First(n => n.EndsWith("Schema.sql"));
        using var stream = asm.GetManifestResourceStream(resource)!;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
