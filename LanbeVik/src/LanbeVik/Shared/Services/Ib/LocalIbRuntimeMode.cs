using LanbeVik.Shared.Interfaces;

namespace LanbeVik.Shared.Services.Ib;

/// <summary>Desktop/MAUI: always use local runtime mode.</summary>
public sealed class LocalIbRuntimeMode : IIbRuntimeMode
{
    /// <summary>
    /// Fixed to false, so these hosts never route cloud calls through the bridge.
    /// </summary>
    public bool CloudUsesIbBridge => false;
}
