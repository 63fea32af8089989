/*
 * Issues increasing generation numbers for relay usage refreshes, and a refresh's commit runs only
 * while its number is still the latest and the owner check passes.
 */
using System;
using System.Threading;

namespace VellaTor.Launcher.Cross;

internal sealed class RelayUsageRefreshGenerationGate
{
    private readonly object _commitGate = new();
    private long _latestGeneration;

    public long Latest => Volatile.Read(ref _latestGeneration);

    public long Begin()
    {
        lock (_commitGate)
        {
            _latestGeneration++;
            return _latestGeneration;
        }
    }

    public bool IsCurrent(long generation) => Volatile.Read(ref _latestGeneration) == generation;

    public bool TryCommitIfCurrent(long generation, Func<bool> ownerIsCurrent, Action commit)
    {
        lock (_commitGate)
        {
            // Checking and committing under one lock stops a newer Begin from slipping in between
            // them.
            if (_latestGeneration != generation || !ownerIsCurrent())
            {
                return false;
            }
            commit();
            return true;
        }
    }
}
