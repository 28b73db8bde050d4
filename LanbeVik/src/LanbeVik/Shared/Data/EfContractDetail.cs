/*
 * Stored contract details, unique per ContractKey, with a Source value taken from
 * ContractDetailSource.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace LanbeVik.Shared.Data;

/// <summary>
/// Values start at 1, so 0 names no member; the column default and the property initializer both
/// use NoMatch (3).
/// </summary>
public enum ContractDetailSource
{
    RequestResult = 1,
    FirstMatch = 2,
    NoMatch = 3,
    Manual = 4
}

[Table("ContractDetails")]
public class EfContractDetail
{
    public long Id { get; set; }

    [Required]
    [MaxLength(128)]
    public string ContractKey { get; set; } = "";

    [MaxLength(256)]
    public string? LongName { get; set; }

    [MaxLength(64)]
    public string? Symbol { get; set; }

    [MaxLength(32)]
    public string? SecType { get; set; }

    [MaxLength(32)]
    public string? Currency { get; set; }

    [MaxLength(64)]
    public string? Exchange { get; set; }

    [MaxLength(64)]
    public string? PrimaryExch { get; set; }

    /// <summary>
    /// ConId stays 0 when it is not set.
    /// </summary>
    public int ConId { get; set; }

    public ContractDetailSource Source { get; set; } = ContractDetailSource.NoMatch;
}
