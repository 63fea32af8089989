/*
 * Groups a limit with read-only lists of recent clipboard event records and apply records.
 */
using System.Collections.Generic;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VellaTor.Launcher.Cross;

internal sealed record ClipboardRecentResponse(
    int Limit,
    IReadOnlyList<ClipboardRecentEventDto> Events,
    IReadOnlyList<ClipboardRecentApplyDto> Applies);
