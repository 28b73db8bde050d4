/*
 * Table column tags serialized to JSON by member name, so renaming a member changes the stored
 * text and breaks reading older JSON.
 */
using System.Text.Json.Serialization;

namespace BelraRel.Protocols;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ColumnTag
{
    Symbol,
    Type,
    Change,
    HighLow,
    DiffFirst,
    DiffLast,
    SuggestedAmountUsd,
    Volp,
    Position,
    CurrentAmountUsd,
    Profit,
    InScore,
    OutScore,
    Action,
    Custom1
}
