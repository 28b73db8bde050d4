// Stand-in protocol between this library and the IB Gateway stand-in (see Contract.cs): one
// WireMessage as JSON on each line, in both directions. Msg names the request or callback; the
// other fields are filled as that request or callback needs them.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IBApi;

public sealed class WireMessage
{
    public static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault
    };

    public string Msg { get; set; } = "";
    public int ReqId { get; set; }
    public int OrderId { get; set; }
    public int ClientId { get; set; }
    public Contract? Contract { get; set; }
    public ContractDetails? Details { get; set; }
    public Bar? Bar { get; set; }
    public Order? Order { get; set; }
    public OrderState? OrderState { get; set; }
    public Execution? Execution { get; set; }
    public ExecutionFilter? Filter { get; set; }

    // reqHistoricalData
    public string? EndDateTime { get; set; }
    public string? Duration { get; set; }
    public string? BarSize { get; set; }
    public string? WhatToShow { get; set; }
    public int UseRth { get; set; }
    public int FormatDate { get; set; }

    // reqAccountSummary / accountSummary / position
    public string? Group { get; set; }
    public string? Tags { get; set; }
    public string? Account { get; set; }
    public string? Tag { get; set; }
    public string? Value { get; set; }
    public string? Currency { get; set; }
    public decimal Pos { get; set; }
    public double AvgCost { get; set; }

    // orderStatus
    public string? Status { get; set; }
    public decimal Filled { get; set; }
    public decimal Remaining { get; set; }
    public double AvgFillPrice { get; set; }

    // error
    public int Code { get; set; }
    public string? Text { get; set; }

    public string ToLine() => JsonSerializer.Serialize(this, Json);

    public static WireMessage? FromLine(string line) => JsonSerializer.Deserialize<WireMessage>(line, Json);
}
