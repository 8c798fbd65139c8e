/*
 * Immutable record of two strings and a flag; records compare by value.
 */
namespace TcmbKur.App.Setup;

internal sealed record Adim(string Ad, bool Ok, string Not);
