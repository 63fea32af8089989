/*
 * Checks how copying to the clipboard is confirmed by reading it back.
 */
using VellaTor.Launcher.Cross;
using VellaTor.Launcher.Cross.Services;
using Xunit;

namespace VellaTor.Tests.Launcher.Services;

public class ClipboardCopyTests
{
    [Fact]
    public async Task Copy_CountsAsDoneWhenReadBackMatchesOrIsUnavailableButNotWhenAnotherValueIsSeen()
    {
        var reads = 0;
        // The first read still shows old and the copy succeeds on the second read, so a mismatch
        // is retried rather than failing at once.
        Assert.True(await ClipboardCopy.TrySetTextAsync(_ => Task.CompletedTask,
            () => Task.FromResult(++reads < 2 ? "old" : "link"), "link"));
        Assert.Equal(2, reads);

        // A read that throws counts as done.
        Assert.True(await ClipboardCopy.TrySetTextAsync(_ => Task.CompletedTask,
            () => throw new TimeoutException(), "link"));

        Assert.Equal(ClipboardCopyVerificationResult.DifferentValueObserved,
            await ClipboardCopy.TrySetTextWithVerificationAsync(_ => Task.CompletedTask,
                () => Task.FromResult("someone else's"), "link"));
    }
}
