/*
 * One contract's details as FinishDetails builds them from the first match, or the contract asked
 * when none matched, and uploads as JSON.
 */
using LanbeVik.Shared.Data;

namespace LanbeVik.Shared.Contracts;

/// <summary>One stored row of the ContractDetails table.</summary>
public sealed class ContractDetailsDto
{
    public string ContractKey { get; set; } = "";
    public string? LongName { get; set; }
    public string? Symbol { get; set; }
    public string? SecType { get; set; }
    public string? Currency { get; set; }
    public string? Exchange { get; set; }
    public string? PrimaryExch { get; set; }
    public int ConId { get; set; }
    /// <summary>
    /// Set from the match count: none gives NoMatch, one RequestResult, several FirstMatch.
    /// </summary>
    public ContractDetailSource Source { get; set; } = ContractDetailSource.NoMatch;
}
