// CalsalorYenidenBaglan kutusunun düğmeleri: "tekrar" yeniden bağlanmayı (gerekirse devam
// ettirmeyi) dener, olmazsa sayfayı yeniler; "yenile" sayfayı yeniler. Görünürlük, Blazor'un
// #components-reconnect-modal üzerine koyduğu sınıflarla CSS'ten gelir.
(function () {
    'use strict';
    async function tekrar() {
        try {
            var B = window.Blazor;
            if (B && B.reconnect && await B.reconnect()) return;
            if (B && B.resumeCircuit && await B.resumeCircuit()) return;
        } catch (e) { /* yeniden yükle */ }
        location.reload();
    }
    function bagla() {
        var m = document.getElementById('components-reconnect-modal');
        if (!m || m.__calsalor) return;
        m.__calsalor = true;
        m.addEventListener('click', function (e) {
            var b = e.target.closest('[data-calsalor-reconnect]');
            if (!b) return;
            if (b.getAttribute('data-calsalor-reconnect') === 'yenile') location.reload();
            else tekrar();
        });
    }
    if (document.readyState === 'loading') document.addEventListener('DOMContentLoaded', bagla);
    else bagla();
})();
