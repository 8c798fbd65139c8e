// Kabuk davranışı: kenar çubuğu (masaüstünde daralt/aç, dar ekranda örtü), açık/koyu tema.
// Durum localStorage'da tutulur; ilk boyamadan önce App.razor'daki satır içi betik uygular.
(function () {
    'use strict';
    var html = document.documentElement;
    var GENIS = '(min-width: 992px)';
    var ACIK = 'calsalor-drawer-open';

    function genisMi() { return window.matchMedia(GENIS).matches; }
    function sakla(anahtar, deger) { try { localStorage.setItem(anahtar, deger); } catch (e) { /* gizli mod */ } }

    function ortuyuKapat() { html.classList.remove(ACIK); }

    window.calsalorDrawer = {
        // Hamburger: geniş ekranda kenar çubuğunu daraltır/açar, dar ekranda örtüyü açar/kapatır.
        toggle: function () {
            if (genisMi()) {
                var yeni = html.getAttribute('data-sidebar') === 'collapsed' ? 'open' : 'collapsed';
                html.setAttribute('data-sidebar', yeni);
                sakla('calsalor-sidebar', yeni);
            } else {
                html.classList.toggle(ACIK);
            }
        },
        toggleTheme: function () {
            var yeni = html.getAttribute('data-bs-theme') === 'dark' ? 'light' : 'dark';
            html.setAttribute('data-bs-theme', yeni);
            sakla('calsalor-theme', yeni);
        },
        // Menüden bir sayfaya geçilince dar ekrandaki örtü kapanır.
        onNavClick: function () {
            if (!genisMi()) ortuyuKapat();
        },
        closeOverlay: ortuyuKapat
    };

    document.addEventListener('keydown', function (e) {
        if (e.key === 'Escape') ortuyuKapat();
    });
    // Ekran genişleyince açık kalan örtü temizlenir.
    window.matchMedia(GENIS).addEventListener('change', function (e) {
        if (e.matches) ortuyuKapat();
    });
})();
