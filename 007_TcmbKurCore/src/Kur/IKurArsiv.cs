/*
 * Records a run's lifecycle. CalismaBaslat returns the Guid that YazimKaydet, CalismaBitir and
 * MailDurumu then take. Bulletin fetches and check results are saved without a run id.
 */
using System;
using System.Collections.Generic;
using TcmbKur.Core.Logo;
using Erp.Tcmb;

namespace TcmbKur.Core.Kur;

/// <summary>Çalışma kayıtları ve kur kontrolü sonuçları.</summary>
public interface IKurArsiv
{
    Guid CalismaBaslat(KurCalismaIstegi istek);
    void BultenKaydet(TcmbFetchResult fetch);
    void YazimKaydet(Guid calismaId, IReadOnlyList<LogoYazimKaydi> kayitlar);
    void CalismaBitir(Guid calismaId, KurCalismaOzet ozet);
    void MailDurumu(Guid calismaId, string durum, string? hata);
    void KontrolKaydet(KurKontrolSonucu sonuc);
}
