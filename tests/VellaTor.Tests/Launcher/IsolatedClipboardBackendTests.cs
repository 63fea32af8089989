/*
 * Exercises the file-backed clipboard backend. An environment variable points it at a directory,
 * and it tracks whether the current text is the app's own write. Text is read back after a
 * verified write, and a later plain write replaces it and clears the app-written mark. Once the
 * variable is cleared, writes are refused.
 */
using VellaTor.Launcher.Cross;
using VellaTor.Launcher.Cross.Services;
using Xunit;

namespace VellaTor.Tests.Launcher;

public sealed class IsolatedClipboardBackendTests
{
    [Fact]
    public void VerifiedWriteReadsBackAndOnlyTheAppsOwnWriteCountsAsAppWritten()
    {
        var dir = Path.Combine(Path.GetTempPath(), "vt-clip-" + Guid.NewGuid().ToString("N"));
        // Points the backend at a fresh, not-yet-existing directory, so the first read finds no
        // text.
        Environment.SetEnvironmentVariable(IsolatedClipboardBackend.DirectoryVariable, dir);
        try
        {
            Assert.Null(IsolatedClipboardBackend.TryGetText());
            // The sample text has a non-ASCII letter and a trailing newline, so the read-back
            // checks that both survive exactly.
            Assert.Equal(ClipboardCopyVerificationResult.Copied, IsolatedClipboardBackend.TrySetTextVerified("héllo\n", true));
            Assert.Equal("héllo\n", IsolatedClipboardBackend.TryGetText());
            Assert.True(IsolatedClipboardBackend.IsAppWritten("héllo\n"));

            // Another writer's text replaces it and is not the app's own.
            Assert.True(IsolatedClipboardBackend.TrySetText("other"));
            Assert.Equal("other", IsolatedClipboardBackend.TryGetText());
            Assert.False(IsolatedClipboardBackend.IsAppWritten("other"));
            // The earlier app text is no longer the app's own once it has been replaced.
            Assert.False(IsolatedClipboardBackend.IsAppWritten("héllo\n"));
        }
        finally
        {
            Environment.SetEnvironmentVariable(IsolatedClipboardBackend.DirectoryVariable, null);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
        // With the variable unset, the backend has nowhere to write, so a plain write reports
        // false.
        Assert.False(IsolatedClipboardBackend.TrySetText("off"));
    }
}
