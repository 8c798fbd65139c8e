// flatpickr sarmalayıcısı: kutu gg.aa.yyyy gösterir, .NET'e "yyyy-MM-dd" ("" = temizlendi)
// OnDatePicked(key, isFrom, iso) ile döner. flatpickr yüklenmemişse elle yazım yine çalışır.
window.calsalorDate = (function () {
    'use strict';
    function iso(d) {
        var a = d.getMonth() + 1, g = d.getDate();
        return d.getFullYear() + '-' + (a < 10 ? '0' : '') + a + '-' + (g < 10 ? '0' : '') + g;
    }
    function yazilan(s) {
        var m = /^\s*(\d{1,2})\.(\d{1,2})\.(\d{4})\s*$/.exec(s || '');
        return m ? iso(new Date(+m[3], +m[2] - 1, +m[1])) : '';
    }
    function bildir(ref, key, isFrom, v) {
        ref.invokeMethodAsync('OnDatePicked', key, isFrom, v).catch(function () { });
    }
    return {
        attach: function (el, ref, key, isFrom, deger) {
            if (!el) return;
            if (el._flatpickr) el._flatpickr.destroy();
            if (!window.flatpickr) {
                if (el.__calsalorYedek) el.removeEventListener('change', el.__calsalorYedek);
                el.__calsalorYedek = function () { bildir(ref, key, isFrom, yazilan(el.value)); };
                el.addEventListener('change', el.__calsalorYedek);
                return;
            }
            var tr = /^tr/i.test(document.documentElement.lang || 'tr') && window.flatpickr.l10ns && window.flatpickr.l10ns.tr;
            window.flatpickr(el, {
                locale: tr || 'default',
                dateFormat: 'd.m.Y',
                allowInput: true,
                disableMobile: true,
                defaultDate: deger ? window.flatpickr.parseDate(deger, 'Y-m-d') : null,
                onChange: function (secili) { bildir(ref, key, isFrom, secili.length ? iso(secili[0]) : ''); }
            });
        },
        detach: function (el) {
            if (!el) return;
            if (el._flatpickr) el._flatpickr.destroy();
            if (el.__calsalorYedek) { el.removeEventListener('change', el.__calsalorYedek); el.__calsalorYedek = null; }
        }
    };
})();
