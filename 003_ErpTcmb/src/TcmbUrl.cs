namespace Erp.Tcmb;

/// <summary>TCMB günlük döviz kuru XML uç noktalarının adresleri.</summary>
public static class TcmbUrl
{
    /// <summary>Geçmiş bülten dizininin kökü.</summary>
    public const string Base = "https://www.tcmb.gov.tr/kurlar/";

    /// <summary>En son <strong>resmi</strong> bülten.</summary>
    public static string Today => "https://www.tcmb.gov.tr/kurlar/today.xml";

    /// <summary><c>https://www.tcmb.gov.tr/kurlar/YYYYMM/DDMMYYYY.xml</c> – geçmiş bülten dizin şeması.</summary>
    public static string ForDate(DateOnly d) =>
        $"{Base}{d.Year:0000}{d.Month:00}/{d.Day:00}{d.Month:00}{d.Year:0000}.xml";
}
