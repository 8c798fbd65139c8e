/*
 * Declares ZamanlamaKipi, a byte-backed enum whose four values take implicit numbers 0 to 3.
 */
namespace Erp.Ajan.Zamanlama;

public enum ZamanlamaKipi : byte { Aralik, Gunluk, Haftalik, Aylik }
