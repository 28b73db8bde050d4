/*
 * TRADES and MIDPOINT, serialized to JSON by name; TRADES is zero and so the default.
 */
using System.Text.Json.Serialization;

namespace BelraRel.Protocols;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ShowWhatType
{
    TRADES,
    MIDPOINT
}
