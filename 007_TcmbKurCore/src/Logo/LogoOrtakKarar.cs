namespace TcmbKur.Core.Logo;

/// <summary>Bir ortak sütuna verilen karar.</summary>
public sealed record LogoOrtakKarar(
    bool Dahil,
    LogoKurKaynagi Kaynak,
    string Sutun,
    OrtakTabloSecimi Secim);
