namespace LanbeVik.Shared.Contracts;

/// <summary>Request body for a batch load of stored bars.</summary>
public sealed class StoredBarsBatchRequestDto
{
    /// <summary>
    /// Lists start empty so a missing field in a request body becomes an empty list.
    /// </summary>
    public List<string> ContractKeys { get; set; } = new();

    /// <summary>
    /// Passed as text and mapped to BarSizeType by the receiver.
    /// </summary>
    public string BarSize { get; set; } = "";
}
