/*
 * Per-user initial USD amount for a symbol key; AppDbContext makes UserId and SymbolKey unique
 * together, so each pair has one row.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace LanbeVik.Shared.Data;

[Table("SymbolInitAmounts")]
public class EfSymbolInitAmount
{
    public long Id { get; set; }

    [Required]
    [MaxLength(128)]
    public string UserId { get; set; } = "";

    [Required]
    [MaxLength(128)]
    public string SymbolKey { get; set; } = "";

    public double InitAmountUsd { get; set; }
}
