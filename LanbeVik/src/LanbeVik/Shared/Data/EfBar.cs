/*
 * Database row for one price bar of a contract series in table Bars; AppDbContext makes
 * ContractKey, BarSize and TimeUnix unique together.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace LanbeVik.Shared.Data;

[Table("Bars")]
public class EfBar
{
    public long Id { get; set; }

    [Required]
    [MaxLength(128)]
    public string ContractKey { get; set; } = "";

    [Required]
    [MaxLength(32)]
    public string BarSize { get; set; } = "";

    public long TimeUnix { get; set; }

    public double Open { get; set; }
    public double High { get; set; }
    public double Low { get; set; }
    public double Close { get; set; }
    /// <summary>
    /// Volume and Wap are decimal, while the four prices are double.
    /// </summary>
    public decimal Volume { get; set; }
    public decimal Wap { get; set; }
    public int Count { get; set; }
}
