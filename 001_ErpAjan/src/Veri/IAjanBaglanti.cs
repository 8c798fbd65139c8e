/*
 * Declares IAjanBaglanti, which exposes only a read-only BaglantiDizesi string that may be null.
 */
namespace Erp.Ajan.Veri;

public interface IAjanBaglanti
{
    string? BaglantiDizesi { get; }
}
