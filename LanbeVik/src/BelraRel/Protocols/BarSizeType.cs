/*
 * Bar sizes from one second to one month, ordered shortest first and serialized to JSON by name.
 */
using System.Text.Json.Serialization;

namespace BelraRel.Protocols;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum BarSizeType
{
    Sec1, Sec5, Sec10, Sec15, Sec30,
    Min1, Min2, Min3, Min5, Min10, Min15, Min20, Min30,
    Hour1, Hour2, Hour3, Hour4, Hour8,
    Day1, Week1, Month1
}
