using TcmbKur.Core.Kur;

namespace TcmbKur.Core.Scheduling;

/// <summary>
/// Bir zamanlamanın değerleri. Kayıt eşitliği, ayar değişikliğinin planı etkileyip etkilemediğini söyler.
/// </summary>
/// <param name="HaftaGunu">Haftalık çalışmanın günü: 1 = Pazartesi … 7 = Pazar.</param>
/// <param name="AyGunu">Aylık çalışmanın günü (1–31; kısa ayda ayın son günü).</param>
public readonly record struct ZamanlamaAyari(
    ScheduleMode Mode, int AralikDakika, int Saat, int Dakika, int HaftaGunu, int AyGunu);

/// <summary>Zamanlayıcının sonraki çalışma anını hesaplar (yerel saat).</summary>
public static class KurZamanlama
{
    /// <summary>Kur ayarlarındaki zamanlama. Haftalık/aylık gün ayarı olmadığından Pazartesi ve ayın 1'i.</summary>
    public static ZamanlamaAyari Zamanlama(KurAyarlari a) =>
        Ayar(a.Mode, a.IntervalMinutes, a.Hour, a.Minute, 1, 1);

    public static ZamanlamaAyari Ayar(ScheduleMode mode, int aralikDakika, int saat, int dakika,
        int haftaGunu, int ayGunu) =>
        new(mode, Math.Max(1, aralikDakika), Math.Clamp(saat, 0, 23), Math.Clamp(dakika, 0, 59),
            Math.Clamp(haftaGunu, 1, 7), Math.Clamp(ayGunu, 1, 31));

    /// <summary><paramref name="simdi"/>'den sonraki ilk çalışma anı; tanınmayan biçimde null.</summary>
    public static DateTime? Sonraki(ZamanlamaAyari z, DateTime simdi)
    {
        var saat = new TimeOnly(z.Saat, z.Dakika);
        var bugun = DateOnly.FromDateTime(simdi);
        switch (z.Mode)
        {
            case ScheduleMode.Interval:
                return simdi.AddMinutes(z.AralikDakika);
            case ScheduleMode.Daily:
            {
                var an = bugun.ToDateTime(saat);
                return an > simdi ? an : an.AddDays(1);
            }
            case ScheduleMode.Weekly:
            {
                // DayOfWeek: Pazar 0; burada Pazartesi 1 … Pazar 7.
                var fark = ((z.HaftaGunu % 7) - (int)bugun.DayOfWeek + 7) % 7;
                var an = bugun.AddDays(fark).ToDateTime(saat);
                return an > simdi ? an : an.AddDays(7);
            }
            case ScheduleMode.Monthly:
            {
                var ay = new DateOnly(bugun.Year, bugun.Month, 1);
                for (var i = 0; i < 2; i++, ay = ay.AddMonths(1))
                {
                    var gun = Math.Min(z.AyGunu, DateTime.DaysInMonth(ay.Year, ay.Month));
                    var an = new DateOnly(ay.Year, ay.Month, gun).ToDateTime(saat);
                    if (an > simdi) return an;
                }
                return null;
            }
            default:
                return null;
        }
    }
}
