/*
 * Gates a clipboard operation on three caller-supplied conditions: the operation has been
 * admitted, requireCurrent does not throw, and the optional lifetime callback does not return
 * false. A stale operation shows up as an OperationCanceledException. IsCurrent, IsCurrentAsync
 * and CanPublish turn that into a boolean instead. The Run methods check before and after the
 * wrapped work and move blocking checks onto the thread pool. NativeGuard and NativeLease apply
 * the same checks to taking a native clipboard lease, which is released if cancellation arrives
 * before the guarded operation starts.
 */
using VellaTor.Core.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Guards one clipboard operation: it must be admitted, its owner must still
/// be current, and the checks run before and after the guarded work.
/// Synchronous wrappers cannot forcibly interrupt blocking native APIs.
/// </summary>
internal sealed class ClipboardOperationFence
{
    private readonly Action _requireCurrent;
    private readonly Func<bool>? _publicationCurrent;
    private readonly Func<IDisposable>? _acquireNativeLease;
    private readonly Func<Func<bool>, bool>? _accountSessionMutationGuard;
    /// <summary>
    /// Stays 0 until AdmitAsync succeeds when admission is required; otherwise it is 1 from
    /// construction. It uses Volatile because admission and checks run on different threads.
    /// </summary>
    private int _admitted;

    public ClipboardOperationFence(
        Action requireCurrent,
        Func<bool>? publicationCurrent = null,
        Func<IDisposable>? acquireNativeLease = null,
        bool requiresAdmission = false,
        Func<Func<bool>, bool>? accountSessionMutationGuard = null)
    {
        _requireCurrent = requireCurrent;
        _publicationCurrent = publicationCurrent;
        _acquireNativeLease = acquireNativeLease;
        _accountSessionMutationGuard = accountSessionMutationGuard;
        _admitted = requiresAdmission ? 0 : 1;
    }

    internal void Check()
    {
        // The lifetime check runs on both sides of requireCurrent, because the lifetime can end
        // while that callback runs.
        RequireAdmitted();
        CheckMemory();
        _requireCurrent();
        CheckMemory();
    }

    internal async Task AdmitAsync()
    {
        CheckMemory();
        // requireCurrent runs on the thread pool, and admission is recorded only if it and both
        // lifetime checks complete without throwing.
        await Task.Run(_requireCurrent);
        CheckMemory();
        Volatile.Write(ref _admitted, 1);
    }

    internal async Task CheckAsync()
    {
        await Task.Run(Check);
        CheckMemory();
    }

    internal void CheckMemory()
    {
        // A missing lifetime callback never fails this check; only an explicit false cancels.
        if (_publicationCurrent?.Invoke() == false)
        {
            throw new OperationCanceledException("Clipboard operation lifetime changed.");
        }
    }

    private void RequireAdmitted()
    {
        if (Volatile.Read(ref _admitted) == 0)
        {
            throw new OperationCanceledException(
                "Clipboard operation has not been admitted.");
        }
    }

    /// <summary>
    /// Runs a synchronous account-session mutation through the session guard
    /// while a native lease is held; the callback revalidates admission and
    /// lifetime before mutating.
    /// </summary>
    internal bool TryMutateAccountSession(Func<bool> mutation)
    {
        // Returns false without any check when either the guard or the lease factory is absent;
        // checks that fail after this point throw instead.
        if (_accountSessionMutationGuard is null || _acquireNativeLease is null)
        {
            return false;
        }

        RequireAdmitted();
        CheckMemory();
        // The lease is disposed only after the session guard returns, so the mutation runs while
        // the lease is held.
        using var hold = _acquireNativeLease();
        Check();
        return _accountSessionMutationGuard(() =>
        {
            RequireAdmitted();
            CheckMemory();
            return mutation();
        });
    }

    /// <summary>
    /// Without a lifetime callback, publication falls back to the full synchronous Check through
    /// IsCurrent.
    /// </summary>
    internal bool CanPublish =>
        Volatile.Read(ref _admitted) != 0 &&
        (_publicationCurrent?.Invoke() ?? IsCurrent);
    internal Action NativeWriteGuard(
        Action? additionalValidation = null,
        Action? additionalMemoryValidation = null)
    {
        if (_publicationCurrent is null || _acquireNativeLease is null)
        {
            throw new InvalidOperationException(
                "Native clipboard authorization requires a captured lifetime and lease factory.");
        }

        return new NativeGuard(this, additionalValidation, additionalMemoryValidation, _acquireNativeLease).Check;
    }

    internal Task RunBackgroundAsync(Func<Task> operation) => Task.Run(() => RunAsync(operation));

    internal Task<T> RunBackgroundAsync<T>(Func<Task<T>> operation) =>
        Task.Run(() => RunAsync(operation));

    /// <summary>
    /// The storage read runs synchronously inside the pool task, wrapped in the same before and
    /// after checks.
    /// </summary>
    internal Task<T> RunStorageReadAsync<T>(Func<T> operation) =>
        Task.Run(() => RunAsync(() => Task.FromResult(operation())));

    internal async Task<bool> IsCurrentAsync()
    {
        try
        {
            await CheckAsync();
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    internal bool IsCurrent
    {
        get
        {
            // Only OperationCanceledException maps to false; any other exception from
            // requireCurrent propagates.
            try
            {
                Check();
                return true;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
        }
    }

    internal async Task<T> RunAsync<T>(Func<Task<T>> operation)
    {
        await CheckAsync();
        try
        {
            var result = await operation();
            try
            {
                // If the context went stale while the operation ran, a disposable result is
                // disposed before the cancellation is thrown, so it is not left with a caller that
                // never receives it.
                await CheckAsync();
                return result;
            }
            catch
            {
                if (result is IDisposable disposable)
                {
                    disposable.Dispose();
                }
                throw;
            }
        }
        catch
        {
            // When the operation fails, a stale context replaces its exception with the
            // cancellation from CheckAsync; if the context is still current, the original
            // exception is rethrown.
            await CheckAsync();
            throw;
        }
    }

    internal async Task RunAsync(Func<Task> operation)
    {
        await CheckAsync();
        try
        {
            await operation();
            await CheckAsync();
        }
        catch
        {
            await CheckAsync();
            throw;
        }
    }

    /// <summary>
    /// Adds caller validation to the fence checks and acquires native
    /// leases off the calling thread.
    /// </summary>
    internal sealed class NativeGuard(
        ClipboardOperationFence fence,
        Action? additionalValidation,
        Action? additionalMemoryValidation,
        Func<IDisposable> acquireLease)
    {
        internal void Check()
        {
            // Caller validation runs between the full fence check and a final lifetime check.
            fence.Check();
            additionalValidation?.Invoke();
            fence.CheckMemory();
        }

        internal void CheckMemory(CancellationToken cancellationToken)
        {
            // Checks cancellation, admission, the lifetime and the caller's memory validation, but
            // does not call requireCurrent.
            cancellationToken.ThrowIfCancellationRequested();
            fence.RequireAdmitted();
            fence.CheckMemory();
            additionalMemoryValidation?.Invoke();
            fence.CheckMemory();
        }

        internal async Task<NativeLease> AcquireAsync(CancellationToken cancellationToken)
        {
            // Re-check off the caller's thread before opening the lease.
            var pending = Task.Run(() =>
            {
                CheckMemory(cancellationToken);
                var lease = new NativeLease(acquireLease(), cancellationToken);
                try
                {
                    // The factory can block. Re-check cancellation and the
                    // capability before returning the lease.
                    CheckMemory(cancellationToken);
                    Check();
                    CheckMemory(cancellationToken);
                    return lease;
                }
                catch
                {
                    lease.Dispose();
                    throw;
                }
            });

            try
            {
                return await pending.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // WaitAsync stops the caller but cannot stop the synchronous
                // factory. Once the cancellation race has passed, reclaim any
                // lease that it finishes returning.
                DisposeLateAsync(pending);
                throw;
            }
        }

        /// <summary>
        /// Called without await from the catch above. A faulted acquisition is ignored here, and a
        /// lease that finishes late is disposed.
        /// </summary>
        private static async Task DisposeLateAsync(Task<NativeLease> pending)
        {
            try
            {
                (await pending).Dispose();
            }
            catch
            {
                // The original acquisition already reported the outcome.
            }
        }
    }

    /// <summary>
    /// Holds a native custody lease that is released on cancellation until
    /// the guarded operation has started.
    /// </summary>
    internal sealed class NativeLease : IDisposable
    {
        private IDisposable? _lease;
        /// <summary>
        /// Set under the gate by Start. Once it is true, cancellation no longer releases the lease;
        /// only Dispose does.
        /// </summary>
        private bool _started;
        private readonly CancellationToken _token;
        private readonly CancellationTokenRegistration _registration;
        private readonly object _gate = new();

        internal NativeLease(IDisposable lease, CancellationToken token)
        {
            _lease = lease;
            _token = token;
            // If the token is already cancelled, Register runs CancelBeforeStart at once, so the
            // lease is released here and Start will throw.
            _registration = token.Register(CancelBeforeStart);
        }

        internal Task Start(Func<Task> initiate)
        {
            lock (_gate)
            {
                _token.ThrowIfCancellationRequested();
                if (_lease is null)
                {
                    throw new OperationCanceledException("Native custody lease expired.");
                }
                _started = true;
                // initiate is called inside the lock, so a cancellation callback cannot release
                // the lease between marking it started and starting the work.
                return initiate();
            }
        }

        private void CancelBeforeStart()
        {
            IDisposable? release = null;
            lock (_gate)
            {
                if (!_started)
                {
                    release = _lease;
                    _lease = null;
                }
            }
            // The lease is detached under the lock and released outside it, so between this
            // callback and Dispose it is disposed at most once.
            release?.Dispose();
        }

        public void Dispose()
        {
            IDisposable? release;
            lock (_gate)
            {
                release = _lease;
                _lease = null;
            }
            release?.Dispose();
            _registration.Dispose();
        }
    }
}
