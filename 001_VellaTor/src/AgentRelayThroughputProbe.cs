/*
 * Checks whether large HTTP bodies to and from the relay get through intact, so the agent can
 * enter or leave piece mode. ProbeIfNeededAsync runs while no fallback is active: it streams a
 * body of about 64 KB from /health/ready and trips the fallback when that body is cut short or the
 * request fails. ProbeRecoveryIfLatchedAsync runs while latched: it repeats the download check,
 * then, for the shared state, posts 64 KB of random bytes to test the upload direction. Failed
 * recovery probes double a backoff held in two static fields, updated with Interlocked, which
 * delays the next recovery attempt.
 */
using System.Globalization;
using System.Net;
using VellaTor.Agent;
using VellaTor.Core.NetworkFallback;
using static VellaTor.Core.NetworkFallback.RelayFallbackHandler;

internal static class AgentRelayThroughputProbe
{
	/// <summary>Header set by tspu sync (piece-mode build) on the probe GET.</summary>
	internal const string ProbeBytesHeader = "X-VellaTor-Probe-Bytes";

	/// <summary>Probe body size. Must exceed the 56 KB TSPU stall threshold.</summary>
	internal const int ProbePayloadBytes = 65536;

	/// <summary>Minimum body bytes for the probe to count as "passed" (allows a little Content-Length vs stream slack).</summary>
	internal const int MinExpectedProbeBytes = ProbePayloadBytes - 8 * 1024;
	/// <summary>
	/// The startup threshold is used by ProbeIfNeededAsync: a declared Content-Length of at least
	/// 24576 bytes is needed before a short read counts as a stall.
	/// </summary>
	internal const int StartupProbePayloadBytes = 32 * 1024;
	internal const int StartupMinExpectedProbeBytes = 24 * 1024;
	internal const int UploadProbePayloadBytes = 64 * 1024;
	/// <summary>
	/// Current recovery backoff in milliseconds; 0 means no failed recovery probe is pending, and
	/// the next stall starts from the base interval.
	/// </summary>
	private static long _uploadProbeBackoffMs;
	internal static TimeSpan UploadProbeTimeout { get; set; } = TimeSpan.FromSeconds(10);
	internal static TimeSpan RecoveryProbeTimeout { get; set; } = TimeSpan.FromSeconds(3);
	internal static readonly TimeSpan DownloadProbeBackoffCap = TimeSpan.FromMinutes(5);
	/// <summary>
	/// Passed means the server answered with the expected refusal, Stalled means the send or read
	/// failed or timed out, and Inconclusive is any other reply. Recovery treats only Stalled as a
	/// failure.
	/// </summary>
	internal enum UploadDirection { Passed, Stalled, Inconclusive }
	/// <summary>
	/// Reply text that the upload probe looks for in a 400 response to accept the upload as
	/// delivered.
	/// </summary>
	internal const string UploadProbeRefusal = "invalid_tspu_chunk_bounds";
	/// <summary>
	/// Environment.TickCount64 value before which recovery probes are skipped; long.MinValue lets
	/// the next probe run at once.
	/// </summary>
	private static long _uploadProbeNotBeforeTick = long.MinValue;

	internal static void ResetUploadProbeBackoffForTesting()
	{
		Interlocked.Exchange(ref _uploadProbeNotBeforeTick, long.MinValue);
		Interlocked.Exchange(ref _uploadProbeBackoffMs, 0);
	}

	internal static async Task<UploadDirection> ProbeUploadDirectionAsync(
		HttpClient httpClient,
		string serverUrl,
		TimeSpan probeTimeout,
		CancellationToken cancellationToken)
	{
		// Raises short timeouts to UploadProbeTimeout so a 64 KB upload gets at least that long,
		// 10 s by default.
		if (probeTimeout < UploadProbeTimeout)
			probeTimeout = UploadProbeTimeout;
		return await ProbeUploadDirectionCoreAsync(httpClient, serverUrl, probeTimeout, cancellationToken).ConfigureAwait(false);
	}

	private static async Task<UploadDirection> ProbeUploadDirectionCoreAsync(
		HttpClient httpClient,
		string serverUrl,
		TimeSpan probeTimeout,
		CancellationToken cancellationToken)
	{
		using var probeCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		// The linked source ends the probe on either the caller's token or the timeout; the catch
		// filters below tell the two apart.
		probeCts.CancelAfter(probeTimeout);
		try
		{
			using var request = new HttpRequestMessage(
				HttpMethod.Post,
				serverUrl.TrimEnd('/') + "/health/ready");
			request.Version = HttpVersion.Version11;
			request.VersionPolicy = HttpVersionPolicy.RequestVersionOrLower;
			// Random bytes rather than a fixed pattern fill the 64 KB upload body.
			request.Content = new ByteArrayContent(System.Security.Cryptography.RandomNumberGenerator.GetBytes(UploadProbePayloadBytes));
			request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
			// ConnectionClose stops the probe's connection from being kept for later requests, and
			// turning off Expect: 100-continue makes the body go out right away.
			request.Headers.ConnectionClose = true;
			request.Headers.ExpectContinue = false;
			request.Headers.TryAddWithoutValidation("X-Tspu-Upload-Id", Guid.NewGuid().ToString("D"));
			request.Headers.TryAddWithoutValidation("X-Tspu-Chunk-Mode", "append");
			request.Headers.TryAddWithoutValidation("X-Tspu-Chunk-Offset", "0");
			// The declared total length is 32 KB while the body is 64 KB. The server's
			// invalid_tspu_chunk_bounds refusal therefore arrives only after the request went
			// through, and that refusal is what counts as Passed.
			request.Headers.TryAddWithoutValidation("X-Tspu-Total-Length", StartupProbePayloadBytes.ToString(CultureInfo.InvariantCulture));
			using var response = await httpClient.SendAsync(
				request,
				HttpCompletionOption.ResponseHeadersRead,
				probeCts.Token).ConfigureAwait(false);
			var responseBody = await response.Content.ReadAsStringAsync(probeCts.Token).ConfigureAwait(false);
			if (response.StatusCode == System.Net.HttpStatusCode.BadRequest
				&& responseBody.Contains(UploadProbeRefusal, StringComparison.Ordinal))
				return UploadDirection.Passed;
			return UploadDirection.Inconclusive;
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			throw;
		}
		catch (Exception ex) when (
			ex is OperationCanceledException
				or HttpRequestException
				or System.IO.IOException)
		{
			return UploadDirection.Stalled;
		}
	}

	internal static TimeSpan CurrentProbeBackoffForTesting => TimeSpan.FromMilliseconds(Interlocked.Read(ref _uploadProbeBackoffMs));

	internal static void NoteDownloadDirectionStalled()
	{
		// Download stalls cap the backoff at DownloadProbeBackoffCap, which is five minutes.
		var backoffMs = AdvanceRecoveryProbeBackoff((long)DownloadProbeBackoffCap.TotalMilliseconds);
		Console.WriteLine(
			"[sync] TSPU recovery probe: a 64 KB download still stalls; staying in piece mode " +
			$"(next probe in {backoffMs / 1000}s).");
	}

	/// <summary>
	/// Doubles the backoff and sets the not-before tick. With a 30 s base interval, repeated stalls
	/// give 30, 60, 120, 240, then 300 s once the cap is reached.
	/// </summary>
	private static long AdvanceRecoveryProbeBackoff(long capMs)
	{
		var initialMs = (long)TspuTransportBudget.RecoveryProbeInterval.TotalMilliseconds;
		var current = Interlocked.Read(ref _uploadProbeBackoffMs);
		var previousMs = current == 0 ? initialMs : Math.Min(current * 2, capMs);
		Interlocked.Exchange(ref _uploadProbeBackoffMs, previousMs);
		Interlocked.Exchange(ref _uploadProbeNotBeforeTick, Environment.TickCount64 + previousMs);
		return previousMs;
	}

	private static void ResetProbeBackoffIfUnlatched()
	{
		// Once the latch is no longer active, a backoff left from an earlier latch is cleared, so
		// a new latch does not inherit a long wait.
		if (TspuTransportBudget.IsActive || Interlocked.Read(ref _uploadProbeBackoffMs) == 0)
			return;
		Interlocked.Exchange(ref _uploadProbeBackoffMs, 0);
		Interlocked.Exchange(ref _uploadProbeNotBeforeTick, long.MinValue);
	}

	private static void NoteUploadDirectionStalled()
	{
		var initialMs = (long)TspuTransportBudget.RecoveryProbeInterval.TotalMilliseconds;
		var current = Interlocked.Read(ref _uploadProbeBackoffMs);
		// Same doubling as AdvanceRecoveryProbeBackoff, but upload stalls are capped at
		// TspuTransportBudget.LatchDuration instead of five minutes.
		var previousMs = current == 0
			? initialMs
			: Math.Min(current * 2, (long)TspuTransportBudget.LatchDuration.TotalMilliseconds);
		Interlocked.Exchange(ref _uploadProbeBackoffMs, previousMs);
		Interlocked.Exchange(ref _uploadProbeNotBeforeTick, Environment.TickCount64 + previousMs);
		Console.WriteLine(
			"[sync] TSPU recovery probe: downloads pass but a 64 KB upload still stalls; staying in piece mode " +
			$"(next probe in {previousMs / 1000}s).");
		// Telemetry is sent only for the first upload stall of a series, when the backoff was
		// still zero.
		if (current == 0)
			VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
				"TSPU recovery probe: a 64 KB download passed but a 64 KB upload stalled, so the latch was kept",
				"sync.tspu",
				["tspu-recovery-probe-upload-direction-stalled"]);
	}

	/// <summary>
	/// Probe whether >56 KB downloads still stall (TSPU transport block). Called before a sync pass
	/// when not in TSPU latch — the startup probe normally runs before listeners exist, so this lets
	/// piece fallback engage mid-pass once the budget is exceeded.
	/// </summary>
	internal static async Task<bool> ProbeIfNeededAsync(
		HttpClient httpClient,
		string serverUrl,
		TimeSpan probeTimeout,
		RelayFallbackState fallbackState,
		TimeProvider timeProvider,
		CancellationToken cancellationToken = default)
	{
		// Relays that are not the primary official relay, and states already in fallback, are
		// never probed and report true.
		if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out var originUri)
			|| !RelayFallbackEndpoints.IsPrimaryOfficialRelayUri(originUri))
			return true;

		if (fallbackState.IsActive(timeProvider))
			return true;

		using var probeCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		probeCts.CancelAfter(probeTimeout);
		try
		{
			using var request = new HttpRequestMessage(
				HttpMethod.Get,
				serverUrl.TrimEnd('/') + "/health/ready");
			request.Version = HttpVersion.Version11;
			request.VersionPolicy = HttpVersionPolicy.RequestVersionOrLower;
			request.Headers.ConnectionClose = true;
			request.Headers.TryAddWithoutValidation(
				ProbeBytesHeader,
				ProbePayloadBytes.ToString(CultureInfo.InvariantCulture));

			using var response = await httpClient.SendAsync(
				request,
				HttpCompletionOption.ResponseHeadersRead,
				probeCts.Token).ConfigureAwait(false);

			// A non-success status is not treated as a stall.
			if (!response.IsSuccessStatusCode)
				return true;

			// RequestMessage.RequestUri reflects any redirect the handler followed, so the stall
			// is recorded against the host that actually served the body.
			var servedUri = response.RequestMessage?.RequestUri ?? originUri;
			var expectedBytes = response.Content.Headers.ContentLength;
			await using var stream = await response.Content.ReadAsStreamAsync(probeCts.Token).ConfigureAwait(false);
			var buffer = new byte[8 * 1024];
			long totalRead = 0;
			while (true)
			{
				var read = await stream.ReadAsync(buffer, probeCts.Token).ConfigureAwait(false);
				if (read == 0)
					break;
				totalRead += read;
			}

			// Truncation is detected only when Content-Length is known and at least 24576 bytes;
			// without a length, a short read still returns true but does not clear the stall.
			if (expectedBytes is { } expected &&
				expected >= StartupMinExpectedProbeBytes &&
				totalRead < expected)
			{
				// Only the process-wide Shared state updates the shared transport budget; other
				// state instances just trip their own fallback.
				if (ReferenceEquals(fallbackState, RelayFallbackState.Shared))
					TspuTransportBudget.RecordStreamStall(servedUri);
				AgentHttpDeadlineHandler.TripFallbackOnBodyStall(
					servedUri,
					fallbackState,
					timeProvider,
					$"probe truncated at {totalRead}/{expected} bytes");
				return false;
			}

			if (totalRead >= StartupMinExpectedProbeBytes && ReferenceEquals(fallbackState, RelayFallbackState.Shared))
			{
				// A full read clears the stall for this host and restores the full change-feed
				// page size.
				TspuTransportBudget.ClearStall(servedUri);
				ChangeFeedAdaptivePageState.RestoreFullPageSize();
			}

			return true;
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			throw;
		}
		catch (Exception ex)
		{
			// Any failure other than caller cancellation, such as a timeout or a reset connection,
			// is treated as a stall of the large download.
			if (ReferenceEquals(fallbackState, RelayFallbackState.Shared))
				TspuTransportBudget.RecordStreamStall(originUri);
			AgentHttpDeadlineHandler.TripFallbackOnBodyStall(
				originUri,
				fallbackState,
				timeProvider,
				$"probe >56KB failed: {ex.GetType().Name}");
			return false;
		}
	}

	/// <remarks>
	/// Probe only after the failure threshold or recovery interval elapses. Download and upload
	/// passes reset the interval on proof; this still bounds recurring TSPU recovery cost.
	/// </remarks>
	internal static async Task<bool> ProbeRecoveryIfLatchedAsync(
		HttpClient httpClient,
		string serverUrl,
		TimeSpan probeTimeout,
		RelayFallbackState fallbackState,
		TimeProvider timeProvider,
		CancellationToken cancellationToken = default,
		TimeSpan? recoveryInterval = null)
	{
		// This must run before the gate below, or a stale not-before tick from a finished latch
		// would block the first recovery probe of a new one.
		ResetProbeBackoffIfUnlatched();

		// Because || short-circuits, TryClaimRecoveryProbe is not called while the backoff window
		// is still open.
		if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out var originUri)
			|| Environment.TickCount64 < Interlocked.Read(ref _uploadProbeNotBeforeTick)
			|| !TspuTransportBudget.TryClaimRecoveryProbe(recoveryInterval))
			return false;

		using var probeCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		probeCts.CancelAfter(probeTimeout < UploadProbeTimeout ? UploadProbeTimeout : probeTimeout);
		try
		{
			using var request = new HttpRequestMessage(
				HttpMethod.Get,
				serverUrl.TrimEnd('/') + "/health/ready");
			request.Version = HttpVersion.Version11;
			request.VersionPolicy = HttpVersionPolicy.RequestVersionOrLower;
			request.Headers.ConnectionClose = true;
			request.Headers.TryAddWithoutValidation(
				ProbeBytesHeader,
				ProbePayloadBytes.ToString(CultureInfo.InvariantCulture));

			using var response = await httpClient.SendAsync(
				request,
				HttpCompletionOption.ResponseHeadersRead,
				probeCts.Token).ConfigureAwait(false);

			if (!response.IsSuccessStatusCode)
				return false;

			var expectedBytes = response.Content.Headers.ContentLength;
			await using var stream = await response.Content.ReadAsStreamAsync(probeCts.Token).ConfigureAwait(false);
			var buffer = new byte[8 * 1024];
			long totalRead = 0;
			while (true)
			{
				var read = await stream.ReadAsync(buffer, probeCts.Token).ConfigureAwait(false);
				if (read == 0)
					break;
				totalRead += read;
			}

			// Both limits must hold: with Content-Length 65536, reading 60000 bytes clears the
			// 57344 floor but falls short of the declared length, so it counts as a download
			// stall.
			if (totalRead >= MinExpectedProbeBytes && (expectedBytes is null || totalRead >= expectedBytes.Value))
			{
				// Only the Shared state tests the upload direction; other instances return true
				// after the download check alone.
				if (ReferenceEquals(fallbackState, RelayFallbackState.Shared))
				{
					// Download direction passed; still validate upload direction.
					if (await ProbeUploadDirectionAsync(httpClient, serverUrl, probeTimeout, cancellationToken).ConfigureAwait(false)
						== UploadDirection.Stalled)
					{
						NoteUploadDirectionStalled();
						return false;
					}
					// An Inconclusive upload result still resets the backoff, because only Stalled
					// blocks recovery.
					Interlocked.Exchange(ref _uploadProbeBackoffMs, 0);
					var servedUri = response.RequestMessage?.RequestUri ?? request.RequestUri;
					var transportWasCleared = TspuTransportBudget.ClearStallAfterRecoveryProbe(servedUri);
					// Handoff is complete only when both the shared latch and restored page size are clear.
					if (transportWasCleared || !TspuTransportBudget.IsActiveFor(servedUri))
						ChangeFeedAdaptivePageState.RestoreFullPageSize();
					// Leaving fallback is reported only when this probe itself cleared the
					// transport stall.
					if (!transportWasCleared)
						return false;
				}

				Console.WriteLine(
					"[sync] Full >56 KB stream restored in both directions; leaving TSPU chunk fallback.");
				return true;
			}

			NoteDownloadDirectionStalled();
			return false;
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			throw;
		}
		catch (Exception ex) when (ex is IOException or OperationCanceledException)
		{
			NoteDownloadDirectionStalled();
			return false;
		}
		catch
		{
			return false;
		}
	}
}
