using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using VellaTor.Agent;
using VellaTor.Core.NetworkFallback;
using static VellaTor.Core.NetworkFallback.RelayFallbackHandler;

/// <summary>
/// One-way escape for bearer-bearing requests if the primary relay dies after release. This handler
/// sends authenticated calls to the primary origin first. On a confirmed transport failure only, it
/// replays the unsent request to the official mirror and remembers that decision for
/// the session window when credentials may have been exposed.
/// </summary>
internal sealed class AgentCredentialAwareRelayHandler : DelegatingHandler
{
	private readonly HttpMessageInvoker _fallbackInvoker;
	private readonly RelayFallbackState _state;
	private readonly TimeProvider _timeProvider;
	private readonly TimeSpan _fallbackDuration;

	internal AgentCredentialAwareRelayHandler(
		HttpMessageHandler primaryHandler,
		HttpMessageHandler fallbackHandler,
		RelayFallbackState? state = null,
		TimeProvider? timeProvider = null,
		TimeSpan? fallbackDuration = null) : base(primaryHandler)
	{
		// Both chains stop following redirects, so a 3xx response comes back to this handler
		// instead of being followed inside the chain.
		DisableAutomaticRedirects(primaryHandler);
		DisableAutomaticRedirects(fallbackHandler);
		_fallbackInvoker = new HttpMessageInvoker(fallbackHandler);
		_state = state ?? RelayFallbackState.Shared;
		_timeProvider = timeProvider ?? TimeProvider.System;
		_fallbackDuration = fallbackDuration ?? RelayFallbackState.DefaultFallbackDuration;
	}

	protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
	{
		// Requests without credentials bypass the primary handler and all failover logic, and go
		// to the fallback chain as sent.
		if (!CarriesCredential(request))
			return await _fallbackInvoker.SendAsync(request, cancellationToken).ConfigureAwait(false);

		// Authentication and token-bearing transfer traffic must never be silently redirected to a
		// different host. Only sync replay requests, which are already mirror-safe, may enter the
		// transport failover path.
		if (!RelayFallbackEndpoints.IsOfficialRelayPeerUri(request.RequestUri))
			return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);

		var requestUri = request.RequestUri!;
		// Sync fallback URIs are rewritten to the primary origin first, so both targets derive
		// from the same base whichever host the caller named.
		var primaryUri = RelayFallbackEndpoints.IsSyncFallbackUri(requestUri)
			? RelayFallbackEndpoints.RewriteToPrimaryOrigin(requestUri)
			: requestUri;
		var mirrorUri = RelayFallbackEndpoints.RewriteToFallback(primaryUri);
		// The request starts on the mirror only while the failover window is active and the mirror
		// is not marked unavailable.
		var startedOnMirror = _state.IsActive(_timeProvider) && _state.IsMirrorAvailable(_timeProvider);
		request.RequestUri = startedOnMirror ? mirrorUri : primaryUri;

		try
		{
			var response = startedOnMirror
				? await _fallbackInvoker.SendAsync(request, cancellationToken).ConfigureAwait(false)
				: await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
			// A mirror response of any status clears the unavailable mark.
			if (startedOnMirror)
				_state.ClearMirrorUnavailable();
			return response;
		}
		catch (Exception ex) when (RelayFallbackEndpoints.IsTransientFailure(ex) && !cancellationToken.IsCancellationRequested)
		{
			// Only transient failures reach here while the caller has not cancelled. The
			// mirror-first path tries the primary once, and a missing clone or replay permit
			// rethrows the mirror failure.
			if (startedOnMirror)
			{
				_state.MarkMirrorUnavailable(_timeProvider);
				using var primaryRetry = await TryCloneForPeerAttemptAsync(request, primaryUri, cancellationToken).ConfigureAwait(false);
				var primaryAttempt = primaryRetry is null
					? null
					: AgentReplayPermit.TryStart(request, () => base.SendAsync(primaryRetry, cancellationToken));
				if (primaryAttempt is null)
					throw;
				return await primaryAttempt.ConfigureAwait(false);
			}

			// The primary failed and the mirror is marked unavailable, so the failure is rethrown
			// without replay.
			if (!_state.IsMirrorAvailable(_timeProvider))
				throw;

			using var mirrorRetry = await TryCloneForPeerAttemptAsync(request, mirrorUri, cancellationToken).ConfigureAwait(false);
			if (mirrorRetry is null)
			{
				// The request cannot be replayed, but the mirror is still activated so later
				// credential-bearing calls start there.
				ActivateOfficialMirror(ex);
				throw;
			}
			var fallbackAttempt = AgentReplayPermit.TryStart(
				request,
				() => _fallbackInvoker.SendAsync(mirrorRetry, cancellationToken));
			// Without a replay permit, the failure is rethrown and the mirror is not activated.
			if (fallbackAttempt is null)
				throw;
			try
			{
				var fallback = await fallbackAttempt.ConfigureAwait(false);
				// Activation happens only after the mirror has answered.
				ActivateOfficialMirror(ex);
				return fallback;
			}
			catch (Exception fallbackFailure) when (RelayFallbackEndpoints.IsTransientFailure(fallbackFailure) && !cancellationToken.IsCancellationRequested)
			{
				_state.MarkMirrorUnavailable(_timeProvider);
				throw;
			}
		}
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing)
			_fallbackInvoker.Dispose();
		base.Dispose(disposing);
	}

	private void ActivateOfficialMirror(Exception cause)
	{
		// The notice is sent only when Activate returns true.
		if (!_state.Activate(_timeProvider, _fallbackDuration))
			return;

		VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
			$"Authenticated relay calls switched to official mirror for {_fallbackDuration.TotalMinutes:0} min ({cause.GetType().Name}: {cause.Message})",
			"relay-failover",
			["relay-failover:authenticated-mirror"]);
	}

	private static void DisableAutomaticRedirects(HttpMessageHandler current)
	{
		while (current is not null)
		{
			if (current is HttpClientHandler clientHandler)
				clientHandler.AllowAutoRedirect = false;
			else if (current is SocketsHttpHandler socketsHandler)
				socketsHandler.AllowAutoRedirect = false;

			// This walks the DelegatingHandler chain and stops at the first handler that is not
			// delegating.
			current = (current as DelegatingHandler)?.InnerHandler;
		}
	}

	private static async Task<HttpRequestMessage?> TryCloneForPeerAttemptAsync(
		HttpRequestMessage source,
		Uri targetUri,
		CancellationToken cancellationToken)
	{
		// A registered replay factory builds a fresh request, body included. Otherwise only method
		// and URI are set and the body is rebuilt below.
		var replayCloneAvailable = source.Options.TryGetValue(ReplayRequestFactory, out var replayRequestFactory);
		var clone = replayCloneAvailable
			? replayRequestFactory!()
			: new HttpRequestMessage(source.Method, targetUri);
		try
		{
			clone.Method = source.Method;
			clone.RequestUri = targetUri;
			clone.Version = source.Version;
			clone.VersionPolicy = source.VersionPolicy;

			foreach (var option in source.Options)
			{
				// The replay factory survives failover with the request.
				clone.Options.Set(new HttpRequestOptionsKey<object?>(option.Key), option.Value);
			}

			// Clearing first keeps headers the factory already set from being duplicated by the
			// copy.
			clone.Headers.Clear();
			foreach (var header in source.Headers)
				clone.Headers.TryAddWithoutValidation(header.Key, header.Value);
			var authorization = source.Headers.Authorization;
			if (authorization is not null)
				clone.Headers.Authorization = authorization;

			// Content is rebuilt only without a replay factory, since the factory supplies its own
			// body.
			if (!replayCloneAvailable && source.Content is not null)
			{
				bool hasBoundedReplayLength;
				var rawContent = AgentHttpDeadlineHandler.UnwrapBoundedContent(source.Content, out hasBoundedReplayLength)!;
				// Do not reconstruct empty-bodied DELETE/POST safeguards as JsonContent("").
				// JsonContent is serializable by clone instead of borrowed like other SDK contents.
				if (rawContent is ByteArrayContent or JsonContent)
				{
					// The body is read into a new buffer, so the clone's body does not share the
					// source content object.
					var bufferedContent = new ByteArrayContent(
						await rawContent.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false));
					foreach (var header in rawContent.Headers)
						bufferedContent.Headers.TryAddWithoutValidation(header.Key, header.Value);
					clone.Content = bufferedContent;
				}
				else if (!hasBoundedReplayLength)
				{
					// Preserve the public X-Sync-Peer-Replay-Safe contract for bespoke safeguards.
					// The caller still owns this request, so do not dispose the borrowed content here.
					clone.Content = new BorrowedRequestContent(rawContent);
				}
				else
				{
					// A bespoke bounded-but-unknown-length request body cannot be cloned safely.
					// Leave the request intact for the caller's unavoidable failure.
					clone.Dispose();
					return null;
				}
			}

			return clone;
		}
		catch
		{
			// A failed build disposes the clone and rethrows, so no half-built request escapes.
			clone.Dispose();
			throw;
		}
	}

	private static bool CarriesCredential(HttpRequestMessage request)
	{
		// Any of these headers marks the request as credential-bearing, whatever its value.
		if (request.Headers.Contains("Authorization") ||
			request.Headers.Contains("X-Api-Token") ||
			request.Headers.Contains("Cookie"))
		{
			return true;
		}

		// Pair bootstrap responses are bearer material even before a credential is attached.
		// Resume credentials also live in first-party Agent /auth/* bodies.
		return request.RequestUri is { IsAbsoluteUri: true, AbsolutePath: var path }
			&& path.StartsWith("/auth/", StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Forwards serialization to content the caller still owns. Disposing this wrapper leaves the
	/// inner content alone.
	/// </summary>
	private sealed class BorrowedRequestContent : HttpContent
	{
		private readonly HttpContent _inner;

		internal BorrowedRequestContent(HttpContent inner)
		{
			_inner = inner;
			foreach (var header in inner.Headers)
				Headers.TryAddWithoutValidation(header.Key, header.Value);
		}

		protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context)
			=> _inner.CopyToAsync(stream, context, CancellationToken.None);

		protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken cancellationToken)
			=> _inner.CopyToAsync(stream, context, cancellationToken);

		protected override bool TryComputeLength(out long length)
		{
			// Length is known only through the inner Content-Length header; otherwise it is
			// reported as unknown.
			if (_inner.Headers.ContentLength is { } innerLength)
			{
				length = innerLength;
				return true;
			}
			length = 0;
			return false;
		}

		protected override void Dispose(bool disposing)
		{
			// The caller owns the original SDK request and its content. The clone carries only a
			// structural reference so failover does not make a second managed copy of oversized sync frames.
			base.Dispose(disposing);
		}
	}
}
