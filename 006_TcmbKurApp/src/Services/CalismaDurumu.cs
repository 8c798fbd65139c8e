/*
 * Maps a run's status name to a localization key under Runs.Status and to a color class, so one
 * status name yields both its label and its color.
 */
namespace TcmbKur.App.Services
{
    /// <summary>Bir çalışmanın durum adına karşılık gelen '<code>Runs.Status.*</code>' yerelleme anahtarı ve renk sınıfı.</summary>
    public static class CalismaDurumu
    {
        /// <summary>
        /// Any name not listed, including null or an unrecognised value, falls through to
        /// Runs.Status.Ok, so an unknown status reads as success.
        /// </summary>
        public static string Anahtar(string durum) => durum switch
        {
            "GeriAlindi"   => "Runs.Status.RolledBack",
            "Suruyor"      => "Runs.Status.Running",
            "BultenYok"    => "Runs.Status.NoBulletin",
            "Erisilemedi"  => "Runs.Status.Unreachable",
            "Lisans"       => "Runs.Status.License",
            "Yapilandirma" => "Runs.Status.Config",
            "Hata"         => "Runs.Status.Failed",
            _              => "Runs.Status.Ok"
        };

        /// <summary>
        /// Unknown names fall back to "success", just as Anahtar falls back to Ok. GeriAlindi and
        /// Yapilandirma share one color, and so do Erisilemedi and Hata, so only the key tells them
        /// apart.
        /// </summary>
        public static string Renk(string durum) => durum switch
        {
            "GeriAlindi"   => "warning text-dark",
            "Suruyor"      => "info text-dark",
            "BultenYok"    => "secondary",
            "Erisilemedi"  => "danger",
            "Lisans"       => "dark",
            "Yapilandirma" => "warning text-dark",
            "Hata"         => "danger",
            _              => "success"
        };
    }
}
