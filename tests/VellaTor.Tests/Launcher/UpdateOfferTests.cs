/*
 * Tests update offers for a linux-x64 portable install at version 1.2.0. The block wall links the
 * offered installer only when its version meets the required minimum and its link is not the
 * download page; otherwise it sends the user to the download page. An offer can be installed only
 * when it is newer and for the same install kind. Against the relay started by StandInRelay, an
 * optional offer shows as an update, and a mandatory one sets the block state's minimum version.
 */
using VellaTor.Core;
using VellaTor.Launcher.Cross.Services;
using Xunit;

namespace VellaTor.Tests.Launcher;

public class UpdateOfferTests
{
    /// <summary>
    /// Every offer is built for linux-x64, current version 1.2.0 and install kind linux-portable,
    /// and the payload omits InstallKind.
    /// </summary>
    private static DesktopUpdateOffer Offer(string latest, string download) => DesktopUpdateOffer.FromPayload(
        new UpdateCheckPayload { UpdateAvailable = true, LatestVersion = latest, DownloadUrl = download },
        "linux-x64", "1.2.0", "linux-portable");

    [Fact]
    public void BlockWallLinksTheOfferedInstallerOnlyWhenItMeetsTheMinimum()
    {
        const string installer = "http://127.0.0.1:5080/downloads/pelverel-1.4.0-linux-x64.tar.gz";
        const string blockPage = "http://127.0.0.1:5080/get.sh";

        // 1.4.0 meets the 1.3.0 minimum and the link is an installer, so that link is returned.
        Assert.Equal(installer, UpdateDownloadUrlResolver.ForBlockWall(Offer("1.4.0", installer), "1.3.0", blockPage));
        // Too old an offer, or one whose "download" is only the download page, sends the user to the block link.
        Assert.Equal("http://127.0.0.1:5080/download", UpdateDownloadUrlResolver.ForBlockWall(Offer("1.2.5", installer), "1.3.0", blockPage));
        Assert.Equal("http://127.0.0.1:5080/download",
            UpdateDownloadUrlResolver.ForBlockWall(Offer("1.4.0", "http://127.0.0.1:5080/download"), "1.3.0", blockPage));
    }

    [Fact]
    public void AnOfferForAnotherInstallKindOrAnOlderVersionCannotBeInstalled()
    {
        // 1.4.0 is newer than the current 1.2.0, while 1.1.0 is older and cannot be installed.
        Assert.True(Offer("1.4.0", "http://127.0.0.1:5080/downloads/a.tar.gz").CanInstall);
        Assert.False(Offer("1.1.0", "http://127.0.0.1:5080/downloads/a.tar.gz").CanInstall);
        // Same version and link shape, but the payload's linux-deb kind differs from the running
        // linux-portable install.
        var debOffer = DesktopUpdateOffer.FromPayload(
            new UpdateCheckPayload { UpdateAvailable = true, LatestVersion = "1.4.0", DownloadUrl = "http://127.0.0.1:5080/downloads/a.deb", InstallKind = "linux-deb" },
            "linux-x64", "1.2.0", "linux-portable");
        Assert.False(debOffer.CanInstall);
    }

    [Fact]
    public async Task TheStandInsOfferShowsAsAnUpdateAndAMandatoryOneBlocksThisBuild()
    {
        // The extra arguments make the relay offer 9.9.9 without marking it mandatory.
        await using (var relay = await StandInRelay.StartAsync("vt-offer-", "--OfferVersion", "9.9.9"))
        {
            using var checker = new UpdateChecker(relay.Url, new ClientBlockState());
            await checker.CheckForUpdateAsync();
            Assert.Equal("9.9.9", checker.LatestVersion);
            Assert.True(checker.UpdateAvailable);
            Assert.False(checker.Mandatory);
        }

        // Above the version the test host stamps on its requests, so the relay refuses it.
        await using (var relay = await StandInRelay.StartAsync("vt-required-", "--OfferVersion", "99.0.0", "--OfferMandatory", "true"))
        {
            var block = new ClientBlockState();
            // The block state is told which relay is active before the check, and the relay's
            // refusal then records MinVersion 99.0.0 in its snapshot.
            block.SetActiveRelay(relay.Url);
            using var checker = new UpdateChecker(relay.Url, block);
            await checker.CheckForUpdateAsync();
            Assert.True(checker.Mandatory);
            Assert.Equal("99.0.0", block.GetBlockSnapshot()?.MinVersion);
        }
    }
}
