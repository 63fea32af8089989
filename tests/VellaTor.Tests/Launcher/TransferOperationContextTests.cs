using VellaTor.Launcher.Cross.Services;
using Xunit;

namespace VellaTor.Tests.Launcher;

public class TransferOperationContextTests
{
    // The Send page names a file selection's owner by this text on every pick.
    [Fact]
    public void A_context_prints_who_it_is_without_following_its_source_owner()
    {
        var context = new TransferOperationContext("http://relay", "u_ana", "dev-1", 3);

        var text = context.ToString();

        Assert.Contains("Owner = u_ana", text);
        Assert.Contains("Generation = 3", text);
        Assert.DoesNotContain(nameof(TransferOperationContext.SourceOwner), text);
    }
}
