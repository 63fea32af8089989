/*
 * Declares the record types that carry an agent start through the main window: a discovered
 * request identified by token, optional folder, generation and epoch; the full start request with
 * server, session, candidates and preparation result; the counted outcome of a dispatch; plus
 * per-folder end-to-end policy and lightweight server file entries.
 */
using Avalonia.Controls;
using Avalonia.Input;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia.Threading;
using QRCoder;
using VellaTor.Core;
using System.Runtime.Versioning;
using System.Security.Principal;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    private sealed partial record DiscoveredStartRequest(
        string Token,
        string? OnlyFolderId,
        long Generation,
        long Epoch);

    /// <summary>
    /// Tallies how a dispatch went across folders; the unseeded folder IDs are optional and default
    /// to null.
    /// </summary>
    internal readonly record struct AgentStartDispatchOutcome(
        int Started,
        int Deferred,
        int ExternallyOwned,
        int Unseeded,
        IReadOnlyList<string>? UnseededFolderIds = null)
    {
        /// <summary>
        /// Only started or deferred folders count, so Started 0, Deferred 0, Unseeded 3 yields
        /// false.
        /// </summary>
        public bool Accepted => Started > 0 || Deferred > 0;
    }

    /// <summary>
    /// SettingsRevision defaults to 0 when a caller omits it.
    /// </summary>
    internal sealed record AgentStartRequest(
        string ServerUrl,
        string Token,
        int PollSeconds,
        string Excludes,
        AgentAuthSessionFile PreferredSession,
        bool AllowAccountLinkRehome,
        IReadOnlySet<string> RehomeIds,
        string Phase,
        IReadOnlyList<FolderEntry> Candidates,
        StartupFolderSessionPreparation.Result Prepared,
        long Generation,
        long Epoch,
        long SettingsRevision = 0);

    /// <summary>
    /// Pairs a folder's own end-to-end setting with whether every device supports it.
    /// </summary>
    private sealed record FolderE2ePolicyDto(
        string FolderId,
        bool E2eEnabled,
        bool AllDevicesSupportE2e);

    private sealed partial record ServerFileRecordLite(
        string RelativePath,
        bool IsDeleted,
        string? RenamedToRelativePath);
}
