namespace LanbeVik.Shared.Contracts;

/// <summary>Request body for a batch load of contract details.</summary>
public sealed class ContractDetailsBatchRequestDto
{
    /// <summary>
    /// Empty list by default, so a request without keys asks for nothing.
    /// </summary>
    public List<string> ContractKeys { get; set; } = new();
}
