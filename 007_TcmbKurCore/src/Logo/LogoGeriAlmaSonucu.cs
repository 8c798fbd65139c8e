/*
 * Immutable result pairing two counts, GeriAlinan and Atlanan, with the collected warnings.
 */
using System.Collections.Generic;

namespace TcmbKur.Core.Logo;

public sealed record LogoGeriAlmaSonucu(
    int GeriAlinan,
    int Atlanan,
    IReadOnlyList<Uyari> Uyarilar);
