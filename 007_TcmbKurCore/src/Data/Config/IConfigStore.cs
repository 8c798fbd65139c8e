/*
 * Declares a string key-value config store with separate get and set calls for protected values.
 */
using System.Collections.Generic;

namespace TcmbKur.Core.Data.Config;

public interface IConfigStore
{
    string? Get(string key);
    string? GetProtected(string key);
    void Set(string key, string value);
    void SetProtected(string key, string protectedValue);
    int Delete(string key);
    Dictionary<string, string?> GetAll();
}
