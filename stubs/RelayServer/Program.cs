// Stand-in for the remote relay server, which is not part of this product: an ASP.NET Core
// minimal API on 127.0.0.1 that keeps its state in memory (plus a data folder for blobs) and
// serves the calls the code makes. Start: dotnet run --project stubs/RelayServer -- --urls http://127.0.0.1:5080
// Options: --DataDir DIR (default: a fresh temp folder), --ApiToken TOKEN (bootstrap X-Api-Token; empty = dev relay),
// --OfferVersion V [--OfferMandatory true] (the client update it offers),
// --FreeRelayBytes N (the free plan's relay allowance, 10 GiB by default),
// --AccessTokenSeconds N (access tokens are refused N seconds after they are issued, though they state an hour).
using Microsoft.AspNetCore.Http.Features;

RelayServer.RelayHost.Build(args).Run();

namespace RelayServer
{
    /// <summary>Builds the stand-in relay (also used by tests to host it in-process).</summary>
    public static class RelayHost
    {
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            builder.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = RelayState.MaxUploadBytes + 1024 * 1024);
            builder.Services.Configure<FormOptions>(o => o.MultipartBodyLengthLimit = RelayState.MaxUploadBytes + 1024 * 1024);
            var dataDir = builder.Configuration["DataDir"] is { Length: > 0 } configured
                ? configured
                : Path.Combine(Path.GetTempPath(), "relay-standin-" + Guid.NewGuid().ToString("N")[..8]);
            var state = new RelayState(dataDir, builder.Configuration["ApiToken"] ?? "")
            {
                FreeRelayBytes = long.TryParse(builder.Configuration["FreeRelayBytes"], out var allowance) && allowance > 0 ? allowance : RelayState.DefaultFreeRelayBytes,
                AccessTokenHonoured = int.TryParse(builder.Configuration["AccessTokenSeconds"], out var honoured) && honoured > 0 ? TimeSpan.FromSeconds(honoured) : RelayState.AccessLifetime,
            };
            builder.Services.AddSingleton(state);
            var app = builder.Build();
            app.UseWebSockets();
            Console.WriteLine($"[relay] stand-in relay, data folder {dataDir}");

            IResult Health(HttpContext ctx) => !Directory.Exists(Path.Combine(state.DataDir, "blobs"))
                ? Results.Json(new { status = "unavailable" }, statusCode: 503)
                : HealthProbeRoutes.ProbeBody(ctx) ?? Results.Ok(new { status = "ok" });
            app.MapGet("/health", Health);
            app.MapGet("/health/live", () => Results.Ok(new { status = "ok" }));
            app.MapGet("/health/ready", Health);
            app.MapGet("/ready", Health);
            app.MapGet("/version", () => Results.Ok(new { version = typeof(RelayState).Assembly.GetName().Version?.ToString(3) ?? "1.0.0", capabilities = new[] { "contacts-v1", "manual-transfer-batch-v1", "manual-transfer-batch-recovery-v1", "manual-transfer-contact-batch-v1", "manual-transfer-e2e-v2", "transfers-to-contacts-v1", "contact-clipboard-v1" } }));

            // Client releases: --OfferVersion V offers version V to every older client; with
            // --OfferMandatory true it is required, and the relay refuses older clients (by their
            // X-Client-Version) with 426 on every route but this check. Without it every client is
            // on the latest release this relay knows.
            var offered = builder.Configuration["OfferVersion"] is { Length: > 0 } offer ? offer.Trim() : null;
            var mandatory = offered is not null && string.Equals(builder.Configuration["OfferMandatory"], "true", StringComparison.OrdinalIgnoreCase);
            bool OlderThanOffered(string? version) => offered is not null
                && Version.TryParse(offered, out var target) && Version.TryParse((version ?? "").Split(' ', '-', '+')[0], out var running) && running < target;
            if (offered is not null) Console.WriteLine($"[relay] offering client version {offered}{(mandatory ? " (mandatory)" : "")}");
            app.Use(async (ctx, next) =>
            {
                if (mandatory && ctx.Request.Path != "/update/check" && OlderThanOffered(ctx.Request.Headers["X-Client-Version"].FirstOrDefault()))
                {
                    ctx.Response.StatusCode = StatusCodes.Status426UpgradeRequired;
                    await ctx.Response.WriteAsJsonAsync(new { code = "client_too_old", minVersion = offered });
                    return;
                }
                await next();
            });
            app.MapGet("/update/check", (string? version) => OlderThanOffered(version)
                ? Results.Ok(new { updateAvailable = true, mandatory, latestVersion = offered })
                : Results.Ok(new { updateAvailable = false, mandatory = false, latestVersion = version }));

            // Relay allowance and what the caller's account keeps staged on it.
            app.MapGet("/metrics", (HttpContext ctx) =>
            {
                if (!state.TryAuth(ctx, out var p, out var fail)) return fail;
                lock (state.Gate)
                {
                    var userId = p.UserId ?? (ctx.Request.Headers["X-Folder-Id"].FirstOrDefault() is { } folderId && state.Folders.TryGetValue(folderId, out var f) ? f.OwnerUserId : null);
                    var staged = userId is null ? state.Folders.Values.Select(f => f.OwnerUserId).Distinct().Sum(state.StagedBytes) : state.StagedBytes(userId);
                    return Results.Ok(new { relayQuotaBytes = state.FreeRelayBytes, stagedBytes = staged });
                }
            });

            // Launcher funnel steps: {e: step, os, src, app, t: traffic type, device_id}.
            app.MapPost("/funnel", (FunnelStep step) =>
            {
                if (string.IsNullOrWhiteSpace(step.E)) return Auth.Error(400, "step_required");
                lock (state.Gate) state.FunnelSteps.Add(step with { AtUtc = DateTimeOffset.UtcNow });
                Console.WriteLine($"[relay] funnel step {step.E} os={step.Os} device={step.DeviceId}");
                return Results.Accepted();
            });

            // Billing: this relay sells nothing; every account stays on the free plan, unpaid.
            IResult NoPayments(HttpContext ctx) => state.TryAuth(ctx, out _, out var fail)
                ? Results.Json(new { code = "payments_disabled", reasonCode = "payments_disabled", error = "This relay takes no payments.", plan = "free", paid = false }, statusCode: 409)
                : fail;
            app.MapPost("/billing/checkout", NoPayments);
            app.MapPost("/billing/portal", NoPayments);
            app.MapPost("/billing/plan-change", NoPayments);

            app.MapAuth(state);
            app.MapFolders(state);
            app.MapFiles(state);
            app.MapRemote(state);
            app.MapRemoteDesktop(state);
            app.MapClipboard(state);
            app.MapKeys(state);
            app.MapInvites(state);
            app.MapInviteManagement(state);
            app.MapJoinRequests(state);
            app.MapContacts(state);
            app.MapMembership(state);
            app.MapTransfers(state);
            app.MapContactBatches(state);
            app.MapShareLinks(state);
            app.MapManualTransfers(state);
            app.MapContactClipboard(state);
            app.MapHealthProbes();
            return app;
        }
    }
}
