namespace LanbeVik.Shared.Interfaces;

public interface IIbRuntimeMode
{
    /// <summary>True when the hosted cloud web uses the IB bridge.</summary>
    bool CloudUsesIbBridge { get; }

}
