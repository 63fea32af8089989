namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The durable read state of one item in a platform protected store.
/// </summary>
public enum SecureStoreState
{
    /// <summary>
    /// Unavailable is the zero value. A default SecureStoreRead therefore reports a failure, never
    /// Found or NotFound.
    /// </summary>
    Unavailable,
    Found,
    NotFound,
    Corrupt
}

/// <summary>What a reader that only needs the item when it exists may do with a read.</summary>
internal enum SecureStoreReadStatus
{
    Found,
    /// <summary>No item: nothing that needs it can be opened, so nothing waits for it.</summary>
    NotRequired,
    /// <summary>The store did not answer or the item is unreadable; retry later, change nothing.</summary>
    Unavailable,
}

internal readonly struct SecureStoreRead<T> where T : class
{
    public SecureStoreState State { get; }
    public SecureStoreReadStatus Status => State switch
    {
        SecureStoreState.Found => SecureStoreReadStatus.Found,
        SecureStoreState.NotFound => SecureStoreReadStatus.NotRequired,
        _ => SecureStoreReadStatus.Unavailable,
    };
    /// <summary>
    /// NotFound is not a failure: absence is the one state the create paths will fill.
    /// </summary>
    public bool IsFailure => State is SecureStoreState.Unavailable or SecureStoreState.Corrupt;
    public T? Value { get; }

    private SecureStoreRead(SecureStoreState state, T? value)
    {
        State = state;
        Value = value;
    }

    /// <summary>
    /// A Found read always carries a non-null Value; passing null throws here.
    /// </summary>
    public static SecureStoreRead<T> Found(T value) => new(SecureStoreState.Found,
        value ?? throw new ArgumentNullException(nameof(value)));
    public static SecureStoreRead<T> NotFound() => new(SecureStoreState.NotFound, null);
    public static SecureStoreRead<T> Unavailable() => new(SecureStoreState.Unavailable, null);
    public static SecureStoreRead<T> Corrupt() => new(SecureStoreState.Corrupt, null);

    /// <summary>
    /// Runs one store operation: its value reads Found, a store refusal reads as its state and a
    /// crypto failure as Corrupt. Any other exception is a bug, not a store state, and leaves
    /// wrapped in <see cref="SecureStoreOperationBug"/>.
    /// </summary>
    public static SecureStoreRead<T> From(Func<T> operation)
    {
        try
        {
            return Found(operation());
        }
        catch (SecureStoreException ex)
        {
            return ex.State switch
            {
                SecureStoreState.NotFound => NotFound(),
                SecureStoreState.Corrupt => Corrupt(),
                _ => Unavailable(),
            };
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return Corrupt();
        }
        catch (Exception ex)
        {
            throw new SecureStoreOperationBug(ex);
        }
    }
    public override string ToString() => State.ToString();
}

/// <summary>
/// Platform protected storage is unavailable or structurally unreadable. Callers which
/// replace identity must treat this as a hard stop: keep the unreadable item and do not
/// issue or bless a replacement.
/// </summary>
internal sealed class SecureStoreException : System.Security.Cryptography.CryptographicException
{
    /// <summary>
    /// Only Corrupt gets the "unreadable" message. Every other state, including Found or NotFound,
    /// gets the "unavailable" one.
    /// </summary>
    public SecureStoreException(SecureStoreState state)
        : base(state == SecureStoreState.Corrupt
            ? "The protected key is unreadable; existing identity was preserved."
            : "The protected key store is unavailable; no new identity was activated.")
    {
        State = state;
    }

    /// <summary>
    /// A slot conflict reports as Corrupt, so callers that stop on State treat it like unreadable
    /// data. IsSlotConflict is the only way to tell the two apart.
    /// </summary>
    public static SecureStoreException SlotHoldsDifferentValue() =>
        new(SecureStoreState.Corrupt) { IsSlotConflict = true };

    public SecureStoreState State { get; }

    public bool IsSlotConflict { get; private init; }
}

/// <summary>
/// How a secure-store backend's own refusal instructs the client to behave on the next call.
/// </summary>
public enum SecureTokenBackendState
{
    /// <summary>The store can be read and written.</summary>
    Available,

    /// <summary>
    /// The store refused this code's own platform behaviour. Retry at
    /// <see cref="ISecureTokenStore.BackendGeneration"/>.
    /// </summary>
    LiveFallbackRequired,

    /// <summary>
    /// A transient platform/runtime condition refused the call.
    /// </summary>
    TemporarilyUnavailable,
}

/// <summary>
/// Platform-specific secure storage for session tokens and named secrets.
/// </summary>
internal interface ISecureTokenStore
{
    /// <summary>
    /// Whether the local protected store can currently be read and written.
    /// </summary>
    bool IsAvailable => true;

    /// <summary>
    /// Whether the store can currently be read and written. <see cref="IsAvailable"/> stays the
    /// primitive boolean gate for every fail-closed store path.
    /// </summary>
    SecureTokenBackendState BackendState => IsAvailable
        ? SecureTokenBackendState.Available
        : SecureTokenBackendState.TemporarilyUnavailable;

    /// <summary>
    /// Odd while the store is outside its live-safe fallback, even when back on the live path. It
    /// advances once per entry into that state. 0 on stores without a fallback.
    /// </summary>
    long BackendGeneration => 0;

    /// <summary>
    /// The exact installed-principal/device scope that produced this inventory or write, or
    /// <c>null</c> when no coherent scope could be read. A caller may adopt a result only if the
    /// same non-null scope is still current after reading it; it must not filter a mixed inventory
    /// or compare separate reads to infer one. Stores without principal scope report <c>null</c>.
    /// </summary>
    string? DeviceIdentityScope => null;

    /// <summary>
    /// Whether the store API which failed a current write reported its signed-code/signature
    /// refusal. This is a per-failure bit; a successful write always clears the previous bit.
    /// </summary>
    bool PrimaryRefusedByCodeSigning => false;

    /// <summary>
    /// Current raw read state of exactly one protected item for the current same-principal identity
    /// scope; never satisfies one item from a different scope. <c>null</c> means this store has no physically distinct
    /// primary namespace. Must never write, repair, migrate, adopt a slot or clear anything.
    /// </summary>
    SecureStoreState? ProbePrimaryItemState(string name) => null;

    /// <summary>
    /// Issuance needs the exact scope and state on which a fresh secret may replace absence, not one
    /// store-level scope latched from earlier understanding. Callers that write must use this pair
    /// instead of reading scope before <see cref="CreateSecret"/> and counting on a second matching
    /// read. The reported scope is still only ownership input to the caller's own coherent checks.
    /// </summary>
    (SecureStoreRead<string> Read, string? Scope) CreateScopedSecret(
        string name,
        Func<string> createValue)
    {
        // Scope is read before and after the create. If it changed meanwhile, null is
        // returned instead of either value. Example: "A" before and "B" after gives null;
        // null both times stays null.
        var before = DeviceIdentityScope;
        var read = CreateSecret(name, createValue);
        return (read, string.Equals(before, DeviceIdentityScope, StringComparison.Ordinal) ? before : null);
    }

    /// <summary>
    /// Gets the stored session token, or <c>null</c> if there is genuinely no session token. Backend failures
    /// and corrupt data throw so callers cannot make an unavailable store look like an empty session.
    /// </summary>
    string? ReadToken();

    /// <summary>
    /// Saves a session token. Returns false when the underlying platform refused the write.
    /// </summary>
    bool WriteToken(string token);

    /// <summary>
    /// Clears the session token. Returns false when the stored item could not be removed.
    /// </summary>
    bool ClearToken();

    /// <summary>
    /// Gets a named secret, or <c>null</c> if it is not stored.
    /// </summary>
    string? ReadSecret(string name);

    /// <summary>
    /// Saves a named secret. Returns false when the underlying platform refused the write.
    /// </summary>
    bool WriteSecret(string name, string value);

    /// <summary>
    /// Clears a named secret. Returns false when the stored item could not be removed.
    /// </summary>
    bool ClearSecret(string name);

    /// <summary>
    /// Three-state token read. Unlike <see cref="ReadToken"/>, backend failure and corrupt bytes are
    /// not collapsed into an empty token. Existing implementations must do their own read on this
    /// path; the default is only a conservative adapter for non-durable test stores.
    /// </summary>
    SecureStoreRead<string> ReadTokenState()
    {
        // Checked before any read, so an unavailable store never calls ReadToken.
        if (!IsAvailable)
        {
            return SecureStoreRead<string>.Unavailable();
        }

        try
        {
            var value = ReadToken();
            // A whitespace-only token counts as absent. Found values are trimmed, so " abc " reads
            // as "abc".
            return string.IsNullOrWhiteSpace(value)
                ? SecureStoreRead<string>.NotFound()
                : SecureStoreRead<string>.Found(value.Trim());
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            // SecureStoreException derives from CryptographicException, so it lands here whatever
            // its own State.
            return SecureStoreRead<string>.Corrupt();
        }
        catch
        {
            // Every other exception is reported as an unavailable store, not as an absent token.
            return SecureStoreRead<string>.Unavailable();
        }
    }

    /// <summary>Three-state read for a named protected secret.</summary>
    SecureStoreRead<string> ReadSecretState(string name)
    {
        // A blank name never reaches ReadSecret. It reads as NotFound when the store is available.
        if (!IsAvailable || string.IsNullOrWhiteSpace(name))
        {
            return IsAvailable
                ? SecureStoreRead<string>.NotFound()
                : SecureStoreRead<string>.Unavailable();
        }

        try
        {
            var value = ReadSecret(name);
            return string.IsNullOrWhiteSpace(value)
                ? SecureStoreRead<string>.NotFound()
                : SecureStoreRead<string>.Found(value.Trim());
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return SecureStoreRead<string>.Corrupt();
        }
        catch
        {
            return SecureStoreRead<string>.Unavailable();
        }
    }

    SecureStoreRead<IReadOnlyList<string>> EnumerateSecretNames() =>
        IsAvailable
            ? SecureStoreRead<IReadOnlyList<string>>.Unavailable()
            : SecureStoreRead<IReadOnlyList<string>>.Unavailable();

    /// <summary>
    /// Atomically creates a secret. A later concurrent successful writer wins and this returns that
    /// status rather than reporting a candidate that may have been replaced.
    /// </summary>
    SecureStoreRead<string> CreateSecret(string name, Func<string> createValue)
    {
        // Only a confirmed absence goes on to create. An existing secret is returned untouched and
        // never overwritten, and a failure is passed back as it is.
        var existing = ReadSecretState(name);
        if (existing.State != SecureStoreState.NotFound)
        {
            return existing;
        }

        string value;
        try
        {
            // The factory runs only after absence is confirmed. If it throws, nothing is written
            // and the result is Unavailable.
            value = createValue();
        }
        catch
        {
            return SecureStoreRead<string>.Unavailable();
        }

        // A blank value is never written. After a refused or skipped write, a slot filled
        // meanwhile by another writer is returned. A slot that is still empty reports Unavailable,
        // never NotFound.
        if (string.IsNullOrWhiteSpace(value) || !WriteSecret(name, value))
        {
            var afterRefusal = ReadSecretState(name);
            return afterRefusal.State != SecureStoreState.NotFound
                ? afterRefusal
                : SecureStoreRead<string>.Unavailable();
        }

        // The read-back decides the result. Any Found read is returned, including a concurrent
        // writer's value, so the caller gets what is stored rather than its own candidate. A write
        // that reports success but reads back absent becomes Unavailable.
        var persisted = ReadSecretState(name);
        return persisted.State == SecureStoreState.Found && persisted.Value == value
            ? persisted
            : persisted.State == SecureStoreState.NotFound
                ? SecureStoreRead<string>.Unavailable()
                : persisted;
    }

    /// <summary>
    /// Same steps as CreateSecret, applied to the session token.
    /// </summary>
    SecureStoreRead<string> CreateToken(Func<string> createValue)
    {
        var existing = ReadTokenState();
        if (existing.State != SecureStoreState.NotFound)
        {
            return existing;
        }

        string value;
        try
        {
            value = createValue();
        }
        catch
        {
            return SecureStoreRead<string>.Unavailable();
        }

        if (string.IsNullOrWhiteSpace(value) || !WriteToken(value))
        {
            var afterRefusal = ReadTokenState();
            return afterRefusal.State != SecureStoreState.NotFound
                ? afterRefusal
                : SecureStoreRead<string>.Unavailable();
        }

        var persisted = ReadTokenState();
        return persisted.State == SecureStoreState.Found && persisted.Value == value
            ? persisted
            : persisted.State == SecureStoreState.NotFound
                ? SecureStoreRead<string>.Unavailable()
                : persisted;
    }
}
