/*
 * One bar row: FinishHistory builds one per received bar and uploads the list as JSON, and
 * LoadStoredBars turns rows back into bars.
 */
namespace LanbeVik.Shared.Contracts;

/// <summary>One stored row of the Bars table.</summary>
public sealed class StoredBarDto
{
    public string ContractKey { get; set; } = "";
    public string BarSize { get; set; } = "";
    /// <summary>
    /// Converted from the gateway's bar time by Utility.IbTimeToUnix; LoadStoredBars orders each
    /// series by it.
    /// </summary>
    public long TimeUnix { get; set; }
    public double Open { get; set; }
    public double High { get; set; }
    public double Low { get; set; }
    public double Close { get; set; }
    public decimal Volume { get; set; }
    public decimal Wap { get; set; }
    public int Count { get; set; }
}
