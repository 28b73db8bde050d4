namespace LanbeVik.Shared.Model
{
    /// <summary>
    /// One order as the gateway reports it through openOrder, orderStatus and completedOrder;
    /// MyModel.OrderRecords keys it by OrderId.
    /// </summary>
    public class OrderRecord
    {
        public int OrderId { get; set; }
        public string? Account { get; set; }
        public string? Symbol { get; set; }
        public string? Action { get; set; }
        public string? OrderType { get; set; }
        public string? Tif { get; set; }
        public bool OutsideRth { get; set; }
        public decimal TotalQuantity { get; set; }
        public double LimitPrice { get; set; }
        public string? Status { get; set; }
        public bool IsCompleted { get; set; }
        public decimal Filled { get; set; }
        public decimal Remaining { get; set; }
        public double AvgFillPrice { get; set; }
        public long PermId { get; set; }
        public int ParentId { get; set; }
        public int ClientId { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
    }

    /// <summary>
    /// One fill as the gateway reports it through execDetails; MyModel.ExecutionRecords keys it by
    /// ExecId.
    /// </summary>
    public class ExecutionRecord
    {
        public DateTime Timestamp { get; set; }
        public string ExecId { get; set; } = "";
        public int OrderId { get; set; }
        public string? AccountNumber { get; set; }
        public string? Symbol { get; set; }
        public string? Side { get; set; }
        public decimal Shares { get; set; }
        public double Price { get; set; }
        public string? Exchange { get; set; }
    }
}
