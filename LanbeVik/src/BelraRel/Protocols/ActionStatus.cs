/*
 * Action states In, Out and OrderPlaced, serialized to and from JSON by name.
 */
using System.Text.Json.Serialization;

namespace BelraRel.Protocols;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ActionStatus
{
    In,
    Out,
    OrderPlaced
}
