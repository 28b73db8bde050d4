/*
 * Fourteen exchange names serialized to JSON by name; SMART comes first, so it is the default
 * value.
 */
using System.Text.Json.Serialization;

namespace BelraRel.Protocols;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ExchangeType
{
    SMART,
    NASDAQ,
    ARCA,
    ASX,
    NYSE,
    TSE,
    EURONEXT,
    TWSE,
    PAXOS,
    IDEALPRO,
    IBCMDTY,
    NSE,
    BOVESPA,
    MEXI
}
