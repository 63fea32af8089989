/*
 * Checks the mailto draft for a share link.
 */
using VellaTor.Launcher.Cross.Services;
using Xunit;

namespace VellaTor.Tests.Launcher.Services;

public class ShareLinkEmailDraftTests
{
    [Fact]
    public void MailTo_KeepsTheAddressReadableAndTheLinkWholeAndRefusesABlankRecipient()
    {
        var uri = ShareLinkEmailDraft.CreateMailToUri(" Bob@Example.com ", "https://127.0.0.1/s/abc?x=1&y=2");

        // The address is trimmed and lowercased with @ left as is, subject spaces become %20, and
        // the link's : / ? = & are escaped so it survives whole.
        Assert.Equal("mailto:bob@example.com?subject=A%20file%20was%20shared%20with%20you&body=https%3A%2F%2F127.0.0.1%2Fs%2Fabc%3Fx%3D1%26y%3D2",
            uri.OriginalString);
        Assert.Throws<ArgumentException>(() => ShareLinkEmailDraft.CreateMailToUri("  ", "https://127.0.0.1/s/abc"));
    }
}
