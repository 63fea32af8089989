/*
 * Maps the code, reasonCode and error fields of a server error's JSON body; any of them may be
 * absent, leaving null.
 */
using System.Text.Json.Serialization;

namespace VellaTor.Launcher.Cross;

internal sealed record ServerErrorEnvelope(
    [property: JsonPropertyName("code")] string? Code,
    [property: JsonPropertyName("reasonCode")] string? ReasonCode = null,
    [property: JsonPropertyName("error")] string? Error = null);
