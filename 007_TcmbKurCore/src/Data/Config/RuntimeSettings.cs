/*
 * Wraps IConfigStore with typed getters that fall back to a caller default when a key is missing
 * or unparsable. Every typed value is stored as text in the plain column. Secrets go through
 * ISecretProtector: Protect before SetProtected on write, and Coz on read.
 */
using TcmbKur.Core.Security;

namespace TcmbKur.Core.Data.Config;

public sealed class RuntimeSettings
{
    private readonly IConfigStore _store;
    private readonly ISecretProtector _protector;

    public RuntimeSettings(IConfigStore store, ISecretProtector protector)
    {
        _store = store;
        _protector = protector;
    }

    public string GetString(string key, string @default)
    {
        var v = _store.Get(key);
        return v is null ? @default : v;
    }

    public void SetString(string key, string value) => _store.Set(key, value);

    public int GetInt(string key, int @default)
    {
        var v = _store.Get(key);
        // A stored "abc" or "" fails TryParse and yields the default instead of throwing.
        return v is not null && int.TryParse(v, out var i) ? i : @default;
    }

    public void SetInt(string key, int value) => _store.Set(key, value.ToString());

    public bool GetBool(string key, bool @default)
    {
        var v = _store.Get(key);
        if (v is null)
            return @default;
        // bool.TryParse ignores case, so "True" and "false" work; otherwise only "1" gives true,
        // and "0" or "yes" give false, not the default.
        return bool.TryParse(v, out var b) ? b : v == "1";
    }

    public void SetBool(string key, bool value) => _store.Set(key, value ? "true" : "false");

    // Gizli degerler korumali saklanir; cekerken cozulur.
    public SirCozum GetSecretDurum(string key) =>
        _protector.Coz(_store.GetProtected(key), key);

    public string? GetSecret(string key) => GetSecretDurum(key).Deger;

    /// <summary>
    /// Returns the protected text as stored, without passing it through the protector.
    /// </summary>
    public string? GetRaw(string key) => _store.GetProtected(key);

    public void SetSecret(string key, string plaintext) =>
        _store.SetProtected(key, _protector.Protect(plaintext));

    /// <summary>
    /// Keeps the row but sets both columns to NULL; Remove deletes the row itself.
    /// </summary>
    public void RemoveSecret(string key) => _store.SetProtected(key, null);

    public void Remove(string key) => _store.Delete(key);
}
