using VellaTor.Core.Diagnostics;
using VellaTor.Core.Sync;

namespace VellaTor.Agent.RemoteAccess;

// A coded, once-per-process note of why remote browse refused a folder, so the operator sees the cause without one
// line per request. Only the cause and the folder id are recorded; paths never are.
internal static class BrowseRefusalNotice {
	private static readonly HashSet<string> Reported = new(StringComparer.Ordinal);

	public static void Once(string cause, string folderId) {
		if (!FirstTime("refused:" + cause + ":" + folderId)) return;
		Console.WriteLine($"[browse] folder {LogValue.Escape(folderId)} refused: {cause}");
		Telemetry.CaptureNotice($"Remote browse refused a shared folder: {cause}.", "remote-browse", "browse-folder-" + cause);
	}

	// A fetch whose file could not be opened for an ordinary I/O cause (not a path-safety refusal).
	public static void OpenFailedOnce(string cause, string folderId) {
		if (!FirstTime("open:" + cause + ":" + folderId)) return;
		Console.WriteLine($"[browse] folder {LogValue.Escape(folderId)} fetch could not open the file: {LogValue.Escape(cause)}");
		Telemetry.CaptureNotice($"Remote browse fetch could not open a file: {cause}.", "remote-browse", "browse-fetch-open-failed");
	}

	private static bool FirstTime(string key) {
		lock (Reported) return Reported.Add(key);
	}
}
