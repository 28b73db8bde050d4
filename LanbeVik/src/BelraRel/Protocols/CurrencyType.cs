/*
 * Fifteen currency codes serialized to JSON as their names; USD is zero and so the default.
 */
using System.Text.Json.Serialization;

namespace BelraRel.Protocols;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum CurrencyType
{
    USD,
    EUR,
    JPY,
    GBP,
    CHF,
    CAD,
    SEK,
    AUD,
    TWD,
    HKD,
    SGD,
    ZAR,
    INR,
    BRL,
    MXN
}
