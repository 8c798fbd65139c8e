/*
 * Wraps an ILoggerFactory so that loggers for licensing categories lower Warning and Error entries
 * to Information while the supplied offline-licence check returns true. Categories matching
 * neither prefix get the inner factory's logger directly. Matching categories get a Gunlukcu that
 * remaps the level on every IsEnabled and Log call, so a change in the offline state takes effect
 * without recreating loggers. Provider registration is forwarded to the inner factory.
 */
namespace TcmbKur.App.Lisans;

/// <summary>
/// Çevrimdışı lisans geçerliyken <c>ErpLic.*</c> ve <c>Erp.Licensing*</c> kaynaklı uyarı ve hata kayıtlarını
/// <c>Information</c> düzeyine indirir; diğer kategoriler değişmeden geçer.
///
/// Her soruda çevrimdışı kipi yeniden okunur.
/// </summary>
public sealed class LisansGunlukSuzgeci : Microsoft.Extensions.Logging.ILoggerFactory
{
    /// <summary>
    /// Matching is an ordinal, case-sensitive prefix check. "ErpLic.Client" matches, but
    /// "erplic.Client" does not, and neither does "ErpLicX", because of the trailing dot.
    /// </summary>
    private static readonly string[] Onekler = { "Erp.Licensing", "ErpLic." };

    private readonly Microsoft.Extensions.Logging.ILoggerFactory _ic;
    private readonly Func<bool> _cevrimdisiGecerli;

    public LisansGunlukSuzgeci(
        Microsoft.Extensions.Logging.ILoggerFactory ic,
        Func<bool> cevrimdisiGecerli)
    {
        _ic = ic;
        _cevrimdisiGecerli = cevrimdisiGecerli;
    }

    public static bool LisansKaynagi(string? kategori) =>
        kategori is not null && Onekler.Any(o => kategori.StartsWith(o, StringComparison.Ordinal));

    /// <summary>
    /// Only Warning and Error are lowered. Critical, Debug and the other levels pass through
    /// unchanged, and nothing changes while the offline flag is false.
    /// </summary>
    public static Microsoft.Extensions.Logging.LogLevel Duzelt(
        string? kategori,
        Microsoft.Extensions.Logging.LogLevel duzey,
        bool cevrimdisiGecerli) =>
        cevrimdisiGecerli && LisansKaynagi(kategori)
        && duzey is Microsoft.Extensions.Logging.LogLevel.Error or Microsoft.Extensions.Logging.LogLevel.Warning
            ? Microsoft.Extensions.Logging.LogLevel.Information
            : duzey;

    public Microsoft.Extensions.Logging.ILogger CreateLogger(string categoryName)
    {
        if (!LisansKaynagi(categoryName))
        {
            return _ic.CreateLogger(categoryName);
        }

        var ic = _ic.CreateLogger(categoryName);
        return new Gunlukcu(ic, categoryName, _cevrimdisiGecerli);
    }

    public void AddProvider(Microsoft.Extensions.Logging.ILoggerProvider provider)
    {
        _ic.AddProvider(provider);
    }

    /// <summary>
    /// Dispose does nothing, so the wrapped factory is not disposed through this wrapper.
    /// </summary>
    public void Dispose() { }

    private sealed class Gunlukcu : Microsoft.Extensions.Logging.ILogger
    {
        private readonly Microsoft.Extensions.Logging.ILogger ic;
        private readonly string kategori;
        private readonly Func<bool> cevrimdisiGecerli;

        public Gunlukcu(Microsoft.Extensions.Logging.ILogger ic, string kategori, Func<bool> cevrimdisiGecerli)
        {
            this.ic = ic;
            this.kategori = kategori;
            this.cevrimdisiGecerli = cevrimdisiGecerli;
        }

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => ic.BeginScope(state);

        /// <summary>
        /// The remapped level is what gets checked. While offline, an Error from a licensing
        /// category is enabled only if Information is enabled on the inner logger.
        /// </summary>
        public bool IsEnabled(Microsoft.Extensions.Logging.LogLevel logLevel) => ic.IsEnabled(Duzey(logLevel));

        public void Log<TState>(
            Microsoft.Extensions.Logging.LogLevel logLevel,
            Microsoft.Extensions.Logging.EventId eventId,
            TState state,
            Exception? exception,
            Func<TState, Exception?, string> formatter) =>
            ic.Log(Duzey(logLevel), eventId, state, exception, formatter);

        /// <summary>
        /// If the offline callback throws, the original level is kept, so the exception never
        /// escapes a logging call.
        /// </summary>
        private Microsoft.Extensions.Logging.LogLevel Duzey(Microsoft.Extensions.Logging.LogLevel duzey)
        {
            try
            {
                return Duzelt(kategori, duzey, cevrimdisiGecerli());
            }
            catch
            {
                return duzey;
            }
        }
    }
}
