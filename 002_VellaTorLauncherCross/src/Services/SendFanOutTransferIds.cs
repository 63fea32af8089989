/*
 * Remembers, for each pair of target and file, one transfer id and a finished outcome, so repeated
 * fan-out passes reuse the same id and can skip pairs that are already done. Both dictionaries are
 * guarded by a lock on _ids.
 */
using System;
using System.Collections.Generic;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Services;

internal sealed class SendFanOutTransferIds
{
    /// <summary>
    /// Target kind, id, source path and file name are joined with the U+001F unit separator, so the
    /// same file sent to two targets gets two keys.
    /// </summary>
    private static string Key(ManualSendTarget target, SendFanOutFile file) => string.Join(
        '\u001f',
        target.Kind.ToString(),
        target.Id,
        file.SourcePath,
        file.FileName);

    public SendFanOutOutcome? DoneOutcome(ManualSendTarget target, SendFanOutFile file)
    {
        lock (_ids)
        {
            return _done.TryGetValue(Key(target, file), out SendFanOutOutcome? outcome)
                ? outcome
                : null;
        }
    }

    public void MarkDone(ManualSendTarget target, SendFanOutFile file, SendFanOutOutcome outcome)
    {
        lock (_ids)
        {
            _done[Key(target, file)] = outcome;
        }
    }

    /// <summary>
    /// mint runs only the first time a key is seen, inside the lock, so concurrent callers get the
    /// same id.
    /// </summary>
    public string For(ManualSendTarget target, SendFanOutFile file, Func<string> mint)
    {
        string key = Key(target, file);
        lock (_ids)
        {
            if (!_ids.TryGetValue(key, out string? transferId))
            {
                _ids[key] = transferId = mint();
            }

            return transferId;
        }
    }

    private readonly Dictionary<string, string> _ids = new(StringComparer.Ordinal);
    /// <summary>
    /// Done outcomes are stored apart from ids, and MarkDone overwrites any earlier outcome for the
    /// same key.
    /// </summary>
    private readonly Dictionary<string, SendFanOutOutcome> _done = new(StringComparer.Ordinal);
}
