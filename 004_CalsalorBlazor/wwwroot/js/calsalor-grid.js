// Calsalor.Blazor grid yardımcıları: yapışkan başlık, klavye gezinimi, kolon genişliği,
// filtre panellerini dışarı tıklayınca kapatma, satıra kaydırma, yazdırma ve indirme.
window.calsalorGrid = (function () {
    'use strict';
    var KENAR = 6; // px: başlığın sağ kenarında genişlik tutamağı

    function kapsayici(t) { return t && t.closest('.calsalor-grid-scroll'); }
    function basliklar(t) { return t.querySelectorAll('thead tr.calsalor-head-row th[data-col]'); }

    function yapiskan(t) {
        var ilk = t.tHead && t.tHead.rows[0];
        if (ilk) t.style.setProperty('--calsalor-head-h', ilk.offsetHeight + 'px');
    }

    function klavye(t) {
        t.addEventListener('keydown', function (e) {
            var tr = e.target.closest && e.target.closest('tr.calsalor-data-row, tr.calsalor-group-row');
            if (!tr) return;
            var hedef = null;
            if (e.key === 'ArrowDown') hedef = tr.nextElementSibling;
            else if (e.key === 'ArrowUp') hedef = tr.previousElementSibling;
            else if (e.key === 'Enter' || e.key === ' ') { e.preventDefault(); tr.click(); return; }
            else return;
            while (hedef && !hedef.matches('tr.calsalor-data-row, tr.calsalor-group-row')) {
                hedef = e.key === 'ArrowDown' ? hedef.nextElementSibling : hedef.previousElementSibling;
            }
            if (hedef) { e.preventDefault(); hedef.focus(); }
        });
    }

    function genislik(t) {
        var surukle = null, yutTik = false;
        t.addEventListener('mousemove', function (e) {
            var th = e.target.closest('thead tr.calsalor-head-row th');
            if (!th || surukle) return;
            var r = th.getBoundingClientRect();
            th.style.cursor = r.right - e.clientX <= KENAR ? 'col-resize' : '';
        });
        t.addEventListener('mousedown', function (e) {
            var th = e.target.closest('thead tr.calsalor-head-row th');
            if (!th) return;
            var r = th.getBoundingClientRect();
            if (r.right - e.clientX > KENAR) return;
            e.preventDefault();
            surukle = { th: th, x: e.clientX, w: r.width };
            th.draggable = false;
        });
        document.addEventListener('mousemove', function (e) {
            if (!surukle) return;
            surukle.th.style.width = Math.max(40, Math.round(surukle.w + e.clientX - surukle.x)) + 'px';
        });
        document.addEventListener('mouseup', function () {
            if (!surukle) return;
            surukle.th.draggable = true;
            surukle = null;
            yutTik = true;
            setTimeout(function () { yutTik = false; }, 0);
        });
        // Genişlik sürüklemesinin sonundaki tıklama sıralama yapmasın.
        t.addEventListener('click', function (e) { if (yutTik) { e.stopPropagation(); e.preventDefault(); } }, true);
    }

    return {
        enable: function (table, gridKey) {
            if (!table) return;
            if (!table.__calsalor) {
                table.__calsalor = true;
                klavye(table);
                genislik(table);
            }
            table.setAttribute('data-grid-key', gridKey || '');
            table.querySelectorAll('tbody tr.calsalor-data-row:not([tabindex]), tbody tr.calsalor-group-row:not([tabindex])')
                .forEach(function (tr) { tr.setAttribute('tabindex', '-1'); });
            yapiskan(table);
        },
        filterDismiss: function (table, dotNetRef) {
            if (!table || table.__calsalorDismiss) return;
            table.__calsalorDismiss = true;
            var dinle = function (e) {
                if (!document.body.contains(table)) { document.removeEventListener('mousedown', dinle, true); return; }
                var t = e.target;
                if (t.closest && t.closest('[data-set-filter], [data-date-filter], .flatpickr-calendar')) return;
                dotNetRef.invokeMethodAsync('CloseFilterPopups').catch(function () { });
            };
            document.addEventListener('mousedown', dinle, true);
        },
        scrollToRow: function (table, index, rowPx) {
            var s = kapsayici(table);
            if (!s || index < 0) return;
            var bas = table.tHead ? table.tHead.offsetHeight : 0;
            s.scrollTop = Math.max(0, bas + index * rowPx - s.clientHeight / 2);
        },
        print: function (table) {
            var grid = table && table.closest('.calsalor-grid');
            if (!grid) { window.print(); return; }
            grid.classList.add('calsalor-print-target');
            document.body.classList.add('calsalor-printing');
            var bitir = function () {
                grid.classList.remove('calsalor-print-target');
                document.body.classList.remove('calsalor-printing');
                window.removeEventListener('afterprint', bitir);
            };
            window.addEventListener('afterprint', bitir);
            window.print();
            setTimeout(bitir, 1000);
        },
        widths: function (table) {
            var m = {};
            if (!table) return m;
            basliklar(table).forEach(function (th) { if (th.style.width) m[th.getAttribute('data-col')] = th.style.width; });
            return m;
        },
        applyWidths: function (table, gridKey, map) {
            if (!table) return;
            map = map || {};
            basliklar(table).forEach(function (th) {
                var k = th.getAttribute('data-col');
                th.style.width = Object.prototype.hasOwnProperty.call(map, k) ? map[k] : '';
            });
            yapiskan(table);
        }
    };
})();

// base64 içeriği dosya olarak indirir.
window.calsalorDownload = function (fileName, mime, base64) {
    var ikili = atob(base64);
    var bayt = new Uint8Array(ikili.length);
    for (var i = 0; i < ikili.length; i++) bayt[i] = ikili.charCodeAt(i);
    var url = URL.createObjectURL(new Blob([bayt], { type: mime }));
    var a = document.createElement('a');
    a.href = url;
    a.download = fileName;
    document.body.appendChild(a);
    a.click();
    a.remove();
    setTimeout(function () { URL.revokeObjectURL(url); }, 1000);
};
