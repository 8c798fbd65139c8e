// Eski tarayıcı uyarısı: yönetim paneli (Blazor Server) WebSocket, Promise, fetch ve modern
// JavaScript ister. Bunlar yoksa sayfanın üstüne bir uyarı şeridi eklenir. ES5 ile yazılmıştır.
(function () {
    var eksik = !window.WebSocket || !window.Promise || !window.fetch || !window.Map ||
        !window.CSS || !window.CSS.supports || !window.CSS.supports('display', 'grid') ||
        !Object.assign || !Array.prototype.includes;
    if (!eksik) return;

    var ing = (document.documentElement.getAttribute('lang') || '').toLowerCase().indexOf('en') === 0;
    var metin = ing
        ? 'Your browser is too old for this panel. Please use an up-to-date Microsoft Edge, Google Chrome or Mozilla Firefox.'
        : 'Tarayıcınız bu panel için çok eski. Lütfen güncel bir Microsoft Edge, Google Chrome ya da Mozilla Firefox kullanın.';

    function goster() {
        var d = document.createElement('div');
        d.setAttribute('role', 'alert');
        d.style.cssText = 'position:relative;z-index:2000;padding:12px 16px;background:#fff3cd;color:#664d03;' +
            'border-bottom:1px solid #ffecb5;font:14px/1.4 Segoe UI,Arial,sans-serif;text-align:center';
        d.appendChild(document.createTextNode(metin));
        document.body.insertBefore(d, document.body.firstChild);
    }
    if (document.body) goster();
    else if (document.addEventListener) document.addEventListener('DOMContentLoaded', goster);
    else window.attachEvent('onload', goster);
})();
