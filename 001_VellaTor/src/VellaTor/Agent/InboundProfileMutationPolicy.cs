/*
 * Guards inbound file moves and directory creation under a root by allowing only a fixed set of
 * relative paths and checking that directories still have the identities recorded for them. The
 * constructor puts the allowed paths in canonical form, captures the root's identity and records
 * the identity of each existing directory between every path and the root. The static helpers
 * build a policy for one operation and hand it to RootedInboundMutation. Calls to RequireDirectory
 * add newly seen directory identities, so one instance carries state across the steps of that
 * operation.
 */
using System.IO;
namespace VellaTor.Agent;

internal sealed class InboundProfileMutationPolicy
{
    private readonly InboundProfileCandidateUse _candidateUse;

    private readonly string _root;
    private readonly string _rootIdentity;
    private readonly ProfileSyncExclusion _profiles;
    private readonly HashSet<string> _paths;
    private readonly Dictionary<string, string> _directories = new(StringComparer.Ordinal);

    internal InboundProfileMutationPolicy(
        string root,
        IEnumerable<string> paths,
        ProfileSyncExclusion? profiles = null,
        InboundProfileCandidateUse candidateUse = InboundProfileCandidateUse.VisiblePublication)
    {
        _candidateUse = candidateUse;
        _root = Path.GetFullPath(root);
        _profiles = profiles ?? ProfileSyncExclusion.Current;
        // Paths are stored in canonical form so RequirePath lookups compare like with like, and
        // duplicate requests collapse into one entry.
        _paths = paths.Select(path => RelativeInboundPath.Parse(path).Canonical).ToHashSet(StringComparer.Ordinal);
        if (_paths.Count == 0)
            throw new ArgumentException("Mutation paths are required.", nameof(paths));
        _rootIdentity = RootedInboundMutation.CaptureRootIdentity(_root);
        // The empty key stands for the root itself, so a directory check against the root compares
        // with the identity captured here.
        _directories[""] = _rootIdentity;
        foreach (var requested in _paths)
        {
            // Each requested path is checked against the profile exclusions before any identity is
            // recorded, so a protected path makes construction throw.
            RequirePath(requested);
            var child = Path.Combine(_root, requested.Replace('/', Path.DirectorySeparatorChar));
            // An existing directory starts the walk at itself, anything else at its parent; for
            // "a/b/file" with "a/b" present, "a/b" and "a" are recorded and the loop stops at the
            // root.
            var current = Directory.Exists(child) ? child : Path.GetDirectoryName(child);
            while (current is not null && !string.Equals(current, _root, StringComparison.Ordinal))
            {
                if (Directory.Exists(current))
                    _directories[Path.GetRelativePath(_root, current).Replace('\\', '/')] =
                        RootedInboundMutation.CaptureRootIdentity(current);
                current = Path.GetDirectoryName(current);
            }
        }
    }

    internal string RootIdentity => _rootIdentity;

    internal static void ApplyRemoteRename(string root, string source, string target,
        bool sameCaseAlias, InboundQuarantineRequest? targetParentQuarantine = null)
    {
        if (sameCaseAlias)
            CaseAliasRespelling.Apply(source, target, root);
        else
            MoveFile(root, source, target,
                targetParentQuarantine: targetParentQuarantine);
    }

    internal static void MoveFile(string root, string source, string target, ProfileSyncExclusion? profiles = null,
        bool createTargetParent = true, InboundQuarantineRequest? targetParentQuarantine = null)
    {
        var relativeSource = Path.GetRelativePath(root, source).Replace('\\', '/');
        var relativeTarget = Path.GetRelativePath(root, target).Replace('\\', '/');
        var policy = new InboundProfileMutationPolicy(root, [relativeSource, relativeTarget], profiles);
        var parent = Path.GetDirectoryName(relativeTarget)?.Replace('\\', '/');
        if (createTargetParent && !string.IsNullOrEmpty(parent))
        {
            // The parent joins the allowed set because the directory creation below is checked
            // against this policy and would otherwise be rejected by RequirePath.
            policy._paths.Add(RelativeInboundPath.Parse(parent).Canonical);
            RootedInboundMutation.EnsureDirectory(root, parent, policy, targetParentQuarantine);
        }
        // A false result means the move could not finish without overwriting the target, and it is
        // raised as an IOException.
        if (!RootedInboundMutation.MoveFileNoReplace(
                root, relativeSource, relativeTarget, policy.RootIdentity, policy))
            throw new IOException("The protected inbound move could not be completed without replacement.");
    }

    internal static void EnsureDirectory(string root, string relativeDirectory, ProfileSyncExclusion? profiles = null,
        InboundQuarantineRequest? quarantine = null)
    {
        var policy = new InboundProfileMutationPolicy(root, [relativeDirectory], profiles);
        RootedInboundMutation.EnsureDirectory(root, relativeDirectory, policy, quarantine);
    }

    internal void RequirePath(string relativePath)
    {
        var relative = RelativeInboundPath.Parse(relativePath).Canonical;
        if (!_paths.Contains(relative) || _profiles.TryGetReason(
                Path.Combine(_root, relative.Replace('/', Path.DirectorySeparatorChar)),
                _root, out _))
            throw new UnsafeInboundMutationPathException(relative);
    }

    internal void RequireDirectory(string rootIdentity, string directoryIdentity,
        string relativeDirectory, string relativeTarget)
    {
        RequirePath(relativeTarget);
        var absoluteDirectory = Path.GetFullPath(Path.Combine(
            _root, relativeDirectory.Replace('/', Path.DirectorySeparatorChar)));
        var absoluteTarget = Path.GetFullPath(Path.Combine(
            _root, relativeTarget.Replace('/', Path.DirectorySeparatorChar)));
        // Rejects a stale root identity from the caller, a root that changed since construction, a
        // directory whose identity differs from the one passed or the one recorded, or a protected
        // directory.
        if (rootIdentity != _rootIdentity
            || RootedInboundMutation.CaptureRootIdentity(_root) != _rootIdentity
            || RootedInboundMutation.CaptureRootIdentity(absoluteDirectory) != directoryIdentity
            || _directories.TryGetValue(relativeDirectory, out var recorded) && recorded != directoryIdentity
            || _profiles.IsProtectedDirectoryIdentity(directoryIdentity, absoluteDirectory, absoluteTarget))
            throw new UnsafeInboundMutationPathException(relativeTarget);
        // TryAdd keeps the first identity seen, so later checks of the same directory must match
        // it.
        _directories.TryAdd(relativeDirectory, directoryIdentity);
    }

    internal void RequireCandidate(Stream reader)
    {
        // The payload is inspected only for visible publication; other candidate uses skip this
        // check.
        if (_candidateUse == InboundProfileCandidateUse.VisiblePublication
            && ProfileSyncExclusion.IsAccountSessionPayload(reader))
            throw new ProtectedProfilePayloadException();
    }
}
