/*
 * Gates licensed work. It reads the current LisansBilgisi, requires a module code, forces a
 * refresh, and raises StateChanged with the new state.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TcmbKur.Core.Lisans;

public interface ILicenseGate
{
    Task<LisansBilgisi> GetStateAsync(CancellationToken ct = default);
    Task<LisansBilgisi> RequireAsync(string moduleCode, CancellationToken ct = default);
    Task<LisansBilgisi> RefreshAsync(CancellationToken ct = default);
    event Action<LisansBilgisi>? StateChanged;
}
