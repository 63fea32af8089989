/*
 * Checks that send failures become localized text by finding a local storage failure anywhere in
 * the exception chain, and that a disk-full IOException is reported as a refusal with that cause.
 */
using VellaTor.Core.Localization;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Services;
using Xunit;

namespace VellaTor.Tests.Launcher;

public class SendFailureTextTests
{
    [Fact]
    public void PlainCause_NamesLocalStorageFailuresAnywhereInTheChain()
    {
        // The storage failure is an inner exception, so the lookup must walk past the outer
        // wrapper.
        var running = new HttpRequestException("wrapped", new ManualTransferLocalStorageException(ManualTransferLocalStorageFailure.AlreadyRunning));
        var full = new InvalidOperationException("wrapped", new ManualTransferLocalStorageException(ManualTransferLocalStorageFailure.DiskFull));

        Assert.Equal(Loc.T("Receive_AlreadyDownloading"), SendFailureText.PlainCause(running));
        Assert.Equal(Loc.T("Dash_State_DiskFull"), SendFailureText.PlainCause(full));
        Assert.Equal(Loc.T("Main_UnexpectedError"), SendFailureText.PlainCause(new InvalidOperationException("other")));
    }

    [Fact]
    public void For_ReportsAnOperatingSystemDiskFullAsARefusalWithThatCause()
    {
        if (OperatingSystem.IsWindows()) return;
        // IOException's second argument sets HResult; 28 with this message is read as disk full,
        // while 5 is not.
        var noSpace = new IOException("No space left on device", 28);

        Assert.Equal(Loc.TF("Send_RefusedWithCause", Loc.T("Dash_State_DiskFull")), SendFailureText.For(noSpace, "a.txt"));
        Assert.NotEqual(Loc.TF("Send_RefusedWithCause", Loc.T("Dash_State_DiskFull")), SendFailureText.For(new IOException("other", 5), "a.txt"));
    }
}
