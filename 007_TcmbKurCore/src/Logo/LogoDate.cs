/*
 * Packs a date into one integer and unpacks it.
 */
using System;

namespace TcmbKur.Core.Logo;

/// <summary>Logo'daki tarih gösterimi: DWORD(yyyy,mm,dd) → yyyy*65536 + mm*256 + dd.</summary>
public static class LogoDate
{
    public static int ToInt(DateOnly d) => d.Year * 65536 + d.Month * 256 + d.Day;

    public static DateOnly FromInt(int v)
    {
        // For example, 132645637 splits into year 2024, month 3 and day 5.
        int y = v / 65536, m = (v / 256) % 256, day = v % 256;
        return new DateOnly(y, m, day);
    }
}
