/*
 * Single-letter duration units serialized to JSON by name, so D is written as "D" rather than 1.
 */
using System.Text.Json.Serialization;

namespace BelraRel.Protocols;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum DurationUnit
{
    S,
    D,
    W,
    M,
    Y
}
