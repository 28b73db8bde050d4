/*
 * Buy or Sell, serialized to JSON by name; a value left unset is Buy.
 */
using System.Text.Json.Serialization;

namespace BelraRel.Protocols;
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum TradeType
{
    Buy,
    Sell
}
