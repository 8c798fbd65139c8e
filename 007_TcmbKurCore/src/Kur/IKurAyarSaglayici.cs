/*
 * Supplies the current KurAyarlari snapshot through a single Oku call.
 */
namespace TcmbKur.Core.Kur;

public interface IKurAyarSaglayici
{
    KurAyarlari Oku();
}
