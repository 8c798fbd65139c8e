using Calsalor.Blazor;
using Microsoft.AspNetCore.Components;

namespace TcmbKur.App.Components;

/// <summary>
/// Holds shared using directives and the injected Marka. Execute renders nothing.
/// </summary>
public class _Imports
{
    [Inject]
    private ICalsalorMarkaBaglami Marka { get; set; } = default!;

    protected void Execute()
    {
    }
}
