using VellaTor.Core.RemoteAccess;

namespace VellaTor.Agent.RemoteAccess;

// A permission change, an unplugged drive or a moved folder leaves a root unusable, but the agent remains everything
// else the user has on this computer. Its background timer only probes the approved roots and reports their health.
// Basic runtime only: fixed period probing + write via the injected reporter, nothing else.
internal sealed class BrowseRootMonitor : IDisposable {
	private readonly string[] _roots;
	private readonly Action<string> _write;
	private readonly Timer _timer;
	private int _probing;
	private int _disposed;

	public BrowseRootMonitor(IReadOnlyList<string> roots, Action<string> write) {
		_roots = roots.ToArray();
		_write = write;
		// The first probe runs at once, then every 15 seconds.
		_timer = new Timer(_ => Check(), null, TimeSpan.Zero, TimeSpan.FromSeconds(15));
	}

	private void Check() {
		// A tick that fires while an earlier probe is still running is dropped, so slow roots
		// never stack probes on the timer.
		if (Volatile.Read(ref _disposed) != 0 || Interlocked.Exchange(ref _probing, 1) != 0) return;
		try {
			var accesses = _roots.Select(root => ApprovedBrowseRoots.Probe(root)).ToArray();
			// Disposal is checked again after probing, so a probe that finishes after Dispose
			// writes nothing.
			if (Volatile.Read(ref _disposed) == 0) _write(ApprovedBrowseRoots.HealthLine(accesses));
		} catch {
			// A failed probe; browse refuses per call anyway.
		} finally {
			Volatile.Write(ref _probing, 0);
		}
	}

	// Browse is allowed while any root is ready; otherwise the error is Missing when every root is missing, else Unreadable.
	public static string? BlockingError(
		IReadOnlyList<string> roots,
		Func<string, BrowseRootAccess>? probe = null) {
		if (roots.Count == 0)
			return "BROWSE_NO_APPROVED_ROOTS: This device has no folders approved for remote browse. Open Pelverel Settings on the computer and approve a folder.";
		var anyMissing = true;
		foreach (var root in roots) {
			var access = probe is null ? ApprovedBrowseRoots.Probe(root) : probe(root);
			if (access == BrowseRootAccess.Ready) return null;
			// anyMissing stays true only while every root probed so far is Missing; one Unreadable
			// root turns the final error into Unreadable.
			anyMissing = anyMissing && access == BrowseRootAccess.Missing;
		}
		return ApprovedBrowseRoots.Error(anyMissing ? BrowseRootAccess.Missing : BrowseRootAccess.Unreadable);
	}

	public void Dispose() {
		Interlocked.Exchange(ref _disposed, 1);
		_timer.Dispose();
	}
}
