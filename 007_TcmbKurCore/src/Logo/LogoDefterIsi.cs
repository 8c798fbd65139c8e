using System;

namespace TcmbKur.Core.Logo;

/// <summary>
/// <c>DEFTERI</c> tablosuna yazılacak bir satırın bilgileri.
/// </summary>
/// <param name="TabloId">Kaydın ilgili olduğu tablo kodu.</param>
/// <param name="DataRef">Kaydın ilgili olduğu satırın referansı.</param>
/// <param name="Islem">Yapılan işlemin türü.</param>
/// <param name="Degerler">Yapılan işlemle ilgili değerler.</param>
/// <param name="An">İşlemin tarihi ve saati.</param>
/// <param name="Sonradan">İsteğe bağlı tarih bilgisi.</param>
public sealed record LogoDefterIsi(
    int TabloId,
    int DataRef,
    LogoDefterIslemi Islem,
    string Degerler,
    DateTime An,
    DateOnly? Sonradan = null);
