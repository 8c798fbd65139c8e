/*
 * Immutable record bundling nine strings into one value; it compares by value, and its constructor
 * runs no checks on them.
 */
namespace TcmbKur.App.Setup;

internal sealed record KurulumIstegi(
    string Sunucu,
    string Veritabani,
    string Kullanici,
    string Parola,
    string LogoKlasor,
    string ServisAdi,
    string Urls,
    string YoneticiParola,
    string Kapsam);
