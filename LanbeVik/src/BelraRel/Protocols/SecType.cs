/*
 * SecType members serialized to JSON by name; STK, being zero, is the default value.
 */
using System.Text.Json.Serialization;

namespace BelraRel.Protocols;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SecType
{
    STK,
    CASH,
    OPT,
    CFD,
    BOND,
    IND,
    FUND,
    CRYPTO,
    CMDTY,
}
