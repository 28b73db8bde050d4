/*
 * CanInvoke is always false, and every request completes immediately with a null response,
 * ignoring its arguments.
 */
using LanbeVik.Shared.Interfaces;

namespace LanbeVik.Shared.Services.Null;

public sealed class NullIbBridgeInvoker : IIbBridgeInvoker
{
    public bool CanInvoke => false;

    public Task<string?> RequestAsync(string userName, string operation, string payloadJson, CancellationToken cancellationToken = default)
        => Task.FromResult<string?>(null);
}
