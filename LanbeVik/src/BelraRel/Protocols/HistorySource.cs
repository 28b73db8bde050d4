/*
 * History sources with fixed numbers; Unknown is zero and so the default, while JSON writes names.
 */
using System.Text.Json.Serialization;

namespace BelraRel.Protocols;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum HistorySource
{
    Unknown = 0,
    Ibkr = 1,
    IbkrTwsApi = 2,
    IbkrFlex = 3
}
