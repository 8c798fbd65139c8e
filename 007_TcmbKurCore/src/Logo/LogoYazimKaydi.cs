/*
 * Immutable record of one write, naming firm, table, operation and reference, with four new rate
 * values and nullable Onceki fields left null when absent.
 */
using System;

namespace TcmbKur.Core.Logo;

public sealed record LogoYazimKaydi(
    int FirmNr,
    string Tablo,
    LogoYazimIslem Islem,
    int LogoRef,
    int DateInt,
    int CrType,
    string Kod,
    double Rates1,
    double Rates2,
    double Rates3,
    double Rates4,
    double? OncekiRates1,
    double? OncekiRates2,
    double? OncekiRates3,
    double? OncekiRates4,
    DateTime? OncekiEdate,
    short? OncekiApprove,
    int? OncekiApproveDate);
