namespace TcmbKur.Core.Logo;

/// <summary>
/// Logo ERP Yönetimi'ndeki bir kullanıcı.
/// </summary>
/// <param name="Nr">Kullanıcı numarası. 0 ise sistem kullanıcısı.</param>
/// <param name="Ad">Kullanıcı adı — Logo ekranında kullandığı giriş kullanıcı adı.</param>
public sealed record LogoKullanici(int Nr, string Ad);
