using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using TcmbKur.App.Setup;
using TcmbKur.Core.Config;
using TcmbKur.Core.Lisans;
using TcmbKur.Core.Logo;
using TcmbKur.Core.Mail;
using TcmbKur.Core.Net;
using TcmbKur.Core.Parsing;
using TcmbKur.Core.Report;

namespace TcmbKur.App.Components.Pages;

/// <summary>
/// Kurulum Sihirbazı — ilk kurulumda tüm ayarlar (servis, Logo bağlantısı, mail, zamanlama) tek akışta.
/// Mevcut ayarlarla yeniden çalıştırılarak ayarlar da bu sayfadan değiştirilebilir.
/// </summary>
public partial class Ayarlar : ComponentBase, IDisposable
{
}
