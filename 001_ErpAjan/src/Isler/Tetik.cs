/*
 * Declares the Tetik enum, whose four values are explicitly numbered 0 through 3.
 */
namespace Erp.Ajan.Isler;

public enum Tetik
{
    Elle = 0,
    Zamanli = 1,
    Acilis = 2,
    Izleme = 3,
}
