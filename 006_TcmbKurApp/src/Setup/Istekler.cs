namespace TcmbKur.App.Setup;

/// <summary>Sunucuyu tara (denetim, sihirbaz açılışı).</summary>
internal sealed record SunucuIstegi(string Sunucu, string Kullanici, string Parola, bool Tara);

/// <summary>Bağlantı ayarını çalışan servise dosyaya uygulamadan denetler.</summary>
internal sealed record TestIstegi(string Sunucu, string Veritabani, string Kullanici, string Parola);
