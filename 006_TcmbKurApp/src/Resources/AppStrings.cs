namespace TcmbKur.App.Resources;

/// <summary>
/// Çok dilli kaynak işaretçisi: <c>IStringLocalizer&lt;AppStrings&gt;</c> bu işaretçiyle eşleşen
/// <c>.resx</c> dosyalarını <c>CultureInfo.CurrentUICulture</c>'a göre arar.
/// </summary>
public class AppStrings;
