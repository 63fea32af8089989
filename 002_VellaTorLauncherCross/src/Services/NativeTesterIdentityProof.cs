/*
 * Immutable record grouping a process ID and start time, profile path, endpoint, challenge,
 * account and device values, and two fetch timestamps.
 */
using System.Buffers;

namespace VellaTor.Launcher.Cross.Services;

internal sealed record NativeTesterIdentityProof(
    int Pid,
    DateTimeOffset ProcessStartedAtUtc,
    string ProfilePath,
    string Endpoint,
    string Challenge,
    string AccountId,
    bool EmailLinked,
    string DeviceId,
    DateTimeOffset QuotaFetchedAtUtc,
    DateTimeOffset DevicesFetchedAtUtc);
