/*
 * One symbol entry in a named watch list, stored in table WatchLists. Rows that share a ListName
 * form one list. ListName is indexed but not unique, so a list can hold many rows.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace LanbeVik.Shared.Data;

[Table("WatchLists")]
public class EfWatchList
{
    [Key]
    [Column("id")]
    public long Id { get; set; }

    [Required]
    [MaxLength(128)]
    [Column("list_name")]
    public string ListName { get; set; } = null!;

    [Required]
    [MaxLength(64)]
    [Column("symbol")]
    public string Symbol { get; set; } = null!;

    [MaxLength(16)]
    [Column("sec_type")]
    public string? SecType { get; set; }

    [MaxLength(16)]
    [Column("currency")]
    public string? Currency { get; set; }

    [MaxLength(32)]
    [Column("exchange")]
    public string? Exchange { get; set; }

    [MaxLength(32)]
    [Column("primary_exch")]
    public string? PrimaryExch { get; set; }

    [Column("con_id")]
    public int ConId { get; set; }

    /// <summary>
    /// SectionName defaults to an empty string rather than null, unlike the optional contract
    /// columns.
    /// </summary>
    [MaxLength(256)]
    [Column("section_name")]
    public string SectionName { get; set; } = "";
}
