// Stand-in for the maker's licensing client UI script: saves the bytes the <CevrimdisiLisans/>
// component sends (base64) as a downloaded file.
window.erplicIndir = function (dosyaAdi, base64) {
    const baytlar = Uint8Array.from(atob(base64), c => c.charCodeAt(0));
    const url = URL.createObjectURL(new Blob([baytlar], { type: "application/json" }));
    const a = document.createElement("a");
    a.href = url;
    a.download = dosyaAdi;
    document.body.appendChild(a);
    a.click();
    a.remove();
    setTimeout(() => URL.revokeObjectURL(url), 1000);
};
