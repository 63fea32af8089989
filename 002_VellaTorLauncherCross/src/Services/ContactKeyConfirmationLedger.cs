using System;
using System.Collections.Generic;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Records when this workstation last confirmed each contact's public-key fingerprint,
/// keyed by contact user id. Unknown contacts report the default timestamp.
/// </summary>
internal sealed class ContactKeyConfirmationLedger
{
    private readonly object _gate = new();
    private readonly Dictionary<string, DateTimeOffset> _confirmedAt =
        new(StringComparer.Ordinal);

    public void Stamp(string contactUserId, DateTimeOffset now)
    {
        lock (_gate)
        {
            // Restamping overwrites, so only the most recent confirmation is kept.
            _confirmedAt[contactUserId] = now;
        }
    }

    public DateTimeOffset ConfirmedAt(string contactUserId)
    {
        lock (_gate)
        {
            // An unknown id yields default(DateTimeOffset), which sorts before any real stamp. A
            // null id throws from the dictionary.
            return _confirmedAt.GetValueOrDefault(contactUserId);
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            _confirmedAt.Clear();
        }
    }
}
