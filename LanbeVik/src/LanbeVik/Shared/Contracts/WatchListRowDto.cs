/*
 * One watch-list entry, placed by list and section name, with the same contract fields that
 * ContractDetailsDto carries apart from LongName.
 */
namespace LanbeVik.Shared.Contracts;

/// <summary>One row of the WatchLists table.</summary>
public sealed class WatchListRowDto
{
    public long Id { get; set; }
    public string ListName { get; set; } = "";
    public string SectionName { get; set; } = "";
    public string Symbol { get; set; } = "";
    public string? SecType { get; set; }
    public string? Currency { get; set; }
    public string? Exchange { get; set; }
    public string? PrimaryExch { get; set; }
    public int ConId { get; set; }
}
