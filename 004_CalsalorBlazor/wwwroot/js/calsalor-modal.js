// Sayfa düzeyinde Escape koordinatörü: açık diyaloglar yığına kaydolur, Escape yalnız en
// üsttekinin EscKapat()'ını çağırır. Ayrıca [data-calsalor-mdrag] başlığından sürükleme.
window.calsalorModal = (function () {
    'use strict';
    var yigin = [];
    function ayni(a, b) { return a === b || (!!a && !!b && a._id !== undefined && a._id === b._id); }
    function sil(ref) {
        for (var i = yigin.length - 1; i >= 0; i--) if (ayni(yigin[i], ref)) yigin.splice(i, 1);
    }
    document.addEventListener('keydown', function (e) {
        if (e.key !== 'Escape' || yigin.length === 0) return;
        e.preventDefault();
        e.stopPropagation();
        yigin[yigin.length - 1].invokeMethodAsync('EscKapat').catch(function () { });
    }, true);

    var surukle = null;
    document.addEventListener('pointerdown', function (e) {
        var h = e.target.closest && e.target.closest('[data-calsalor-mdrag]');
        if (!h || e.target.closest('button, input, select, textarea, a')) return;
        var kutu = h.parentElement;
        var m = /translate\((-?[\d.]+)px,\s*(-?[\d.]+)px\)/.exec(kutu.style.transform || '');
        surukle = { kutu: kutu, x: e.clientX, y: e.clientY, dx: m ? +m[1] : 0, dy: m ? +m[2] : 0 };
    });
    document.addEventListener('pointermove', function (e) {
        if (!surukle) return;
        surukle.kutu.style.transform = 'translate(' + (surukle.dx + e.clientX - surukle.x) + 'px, ' + (surukle.dy + e.clientY - surukle.y) + 'px)';
    });
    document.addEventListener('pointerup', function () { surukle = null; });

    return {
        registerEsc: function (ref) { sil(ref); yigin.push(ref); },
        unregisterEsc: function (ref) { sil(ref); }
    };
})();
