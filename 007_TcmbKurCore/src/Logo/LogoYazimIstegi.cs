using System;
using System.Collections.Generic;

namespace TcmbKur.Core.Logo;

/// <summary>
/// Logo kur tablolarına verilen yazma işi tanımı.
/// </summary>
/// <param name="HedefTarih">Yazılacak tarih.</param>
/// <param name="Kurlar">Kur satırları (USD/EUR/JPY).</param>
/// <param name="FirmaNolari">Yazılacak Logo firma numaraları (L_CAPIFIRM.NR).</param>
/// <param name="Onayli">true ise firma veritabanına gerçek yazılır.</param>
/// <param name="Guncelle">Aynı anahtarlı satır varsa güncellenir.</param>
/// <param name="DailyYaz">Daily tablosuna da yaz.</param>
/// <param name="KullaniciNo">Kaydı ekleyen Logo kullanıcısının numarası. Varsayılan 0.</param>
public sealed record LogoYazimIstegi(
    DateOnly HedefTarih,
    IReadOnlyList<LogoKurSatiri> Kurlar,
    IReadOnlyList<int> FirmaNolari,
    bool Onayli,
    bool Guncelle,
    bool DailyYaz,
    int KullaniciNo = 0);
