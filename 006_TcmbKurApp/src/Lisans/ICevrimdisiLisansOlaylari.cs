namespace TcmbKur.App.Lisans;

/// <summary>
/// Çevrimdışı lisans dosyası kabul edilip saklandığında haber verir (ör. Ayarlar sayfası durumu yeniden okur).
/// </summary>
public interface ICevrimdisiLisansOlaylari
{
    event EventHandler? LisansDosyasiKabulEdildi;
}
