using System.Net;

namespace TcmbKur.Core.Net;

/// <summary>
/// Ayarlara göre yön değiştiren vekil: Yok → doğrudan, Elle (adresli) → verilen vekil, öteki
/// durumlarda sistem vekili. Karar en çok bir dakika önbellekte kalır; <see cref="Tazele"/> hemen
/// yeniden okutur.
/// </summary>
public sealed class AyarliVekil : IWebProxy
{
    private static readonly TimeSpan Omur = TimeSpan.FromMinutes(1);

    private readonly Func<VekilKarari> _okuyucu;
    private readonly IWebProxy _sistem;
    private readonly object _kilit = new();
    private (VekilKarari Karar, IWebProxy? Vekil, DateTime An)? _durum;

    public AyarliVekil(Func<VekilKarari> okuyucu, IWebProxy sistemVekili)
    {
        _okuyucu = okuyucu;
        _sistem = sistemVekili;
    }

    /// <summary>Geçerli vekil kararı.</summary>
    public VekilKarari Karar() => Durum().Karar;

    /// <summary>Ayarlar değişti: karar bir sonraki istekte yeniden okunur.</summary>
    public void Tazele()
    {
        lock (_kilit) _durum = null;
    }

    public ICredentials? Credentials
    {
        get => Durum().Vekil?.Credentials;
        // Kimlik ayarlardan gelir; dışarıdan verilen yalnız sistem vekiline gider.
        set => _sistem.Credentials = value;
    }

    public Uri? GetProxy(Uri destination) => Durum().Vekil?.GetProxy(destination);

    public bool IsBypassed(Uri host) => Durum().Vekil?.IsBypassed(host) ?? true;

    private (VekilKarari Karar, IWebProxy? Vekil, DateTime An) Durum()
    {
        lock (_kilit)
        {
            if (_durum is { } d && DateTime.UtcNow - d.An < Omur)
                return d;
            VekilKarari karar;
            try { karar = _okuyucu(); }
            catch { karar = VekilSunucu.Varsayilan; }
            IWebProxy? vekil = karar.Mod switch
            {
                VekilMod.Yok => null,
                VekilMod.Elle when karar.Adres is not null => VekilSunucu.Proxy(karar),
                _ => _sistem,
            };
            _durum = (karar, vekil, DateTime.UtcNow);
            return _durum.Value;
        }
    }
}
