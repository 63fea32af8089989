/*
 * Checks the level LogEntryViewModel gives a raw agent line: error-like words inside quoted names
 * and paths leave the bracketed tag as the level, while an HTTP failure status makes it ERROR.
 */
using VellaTor.Launcher.Cross;
using Xunit;

namespace VellaTor.Tests.Core;

/// <summary>The launcher's log levels over Core's incidental-value stripping.</summary>
public sealed class LogLevelClassificationTests
{
    [Fact]
    public void ErrorWordsInsideNamesAndPathsDoNotMakeALineAnError()
    {
        // 'error' and 'fail' occur only inside the quoted file name and the path= value, so the
        // [sync] tag decides the level, upper-cased.
        var line = new LogEntryViewModel(DateTime.Now, "[sync] Uploaded 'error-report.docx' path=/home/u/fail-safe/notes.txt");

        Assert.Equal("SYNC", line.Level);
    }

    [Fact]
    public void HttpStatusFailuresStayErrors()
    {
        // The HTTP 503 status is what marks this line as a failure.
        var line = new LogEntryViewModel(DateTime.Now, "[sync] Upload of 'a.txt' rejected: HTTP 503 from https://relay.test/folders/1");

        Assert.Equal("ERROR", line.Level);
    }
}
