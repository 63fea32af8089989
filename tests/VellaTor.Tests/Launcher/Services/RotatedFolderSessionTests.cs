/*
 * Builds an account session and a folder session for the same device, user and relay, then checks
 * that a relay refusal and a startup seed each leave the account holding the folder's rotated
 * pair.
 */
using VellaTor.Launcher.Cross;
using VellaTor.Launcher.Cross.Services;
using Xunit;

namespace VellaTor.Tests.Launcher.Services;

/// <summary>
/// A folder's agent refreshed the shared session (the relay rotates the refresh token, so the
/// account's pair is spent): the account takes the folder's pair, and no seed puts the spent one back.
/// </summary>
public class RotatedFolderSessionTests : IDisposable
{
    private const string Relay = "http://127.0.0.1:5080";
    /// <summary>
    /// Every file the test writes lives under this temporary directory, which Dispose deletes.
    /// </summary>
    private readonly DirectoryInfo _root = Directory.CreateTempSubdirectory("vt-rotated-");
    private readonly AuthTokenService _auth;
    private readonly string _folder;
    private readonly AgentAuthSessionFile _spent;
    private readonly AgentAuthSessionFile _rotated;

    public RotatedFolderSessionTests()
    {
        var now = DateTimeOffset.UtcNow;
        var id = Guid.NewGuid().ToString("N");
        // The Guid suffix keeps each instance's token strings unique, so a refusal noted through
        // the static NoteSessionRefusedByRelay names no token another test uses.
        _spent = new AgentAuthSessionFile("at-spent-" + id, now.AddHours(1), "rt-spent-" + id, now.AddDays(30), "dev-1", "u-1", Relay);
        // The rotated pair differs only in its token values and an access expiry two minutes
        // later.
        _rotated = new AgentAuthSessionFile("at-rotated-" + id, now.AddHours(1).AddMinutes(2), "rt-rotated-" + id, now.AddDays(30), "dev-1", "u-1", Relay);
        _auth = new AuthTokenService(
            new SettingsService(Path.Combine(_root.FullName, "launcher-settings.json")),
            Path.Combine(_root.FullName, "account-session.json"));
        _folder = Directory.CreateDirectory(Path.Combine(_root.FullName, "Sync")).FullName;
        // The account file holds the spent pair while the folder root holds the rotated one.
        _auth.PersistAccountSession(_spent);
        FolderRunnerService.WriteAgentAuthSessionToRoot(_folder, _rotated.AccessToken, _rotated.AccessTokenExpiresAtUtc,
            _rotated.RefreshToken, _rotated.RefreshTokenExpiresAtUtc, "dev-1", "u-1", Relay);
    }

    public void Dispose() => _root.Delete(recursive: true);

    [Fact]
    public async Task OnceTheRelayRefusedTheAccountTokenTheFoldersRotatedSessionBecomesTheAccounts()
    {
        // Marks the account's access token as refused, after which resolution must take the
        // folder's pair.
        AuthTokenService.NoteSessionRefusedByRelay(_spent.AccessToken);

        var session = await _auth.ResolveFreshAccountSessionAsync(Relay, [_folder]);

        Assert.Equal(_rotated.AccessToken, session?.AccessToken);
        Assert.Equal(_rotated.RefreshToken, _auth.ReadAccountSession()?.RefreshToken);
    }

    [Fact]
    public void AStartSeedLeavesTheFoldersNewerSessionAndTheAccountTakesIt()
    {
        // The seed must not overwrite the folder's session with the account's older pair, and the
        // account adopts the folder's pair instead.
        var read = _auth.PrepareStartupFolderSession(new FolderEntry(_folder, "f-1", "Sync"), "u-1", "dev-1", Relay, true, () => true);

        Assert.Equal(_rotated.RefreshToken, FolderRunnerService.ReadAgentAuthSessionFileFromRoot(_folder)?.RefreshToken);
        Assert.Equal(_rotated.RefreshToken, _auth.ReadAccountSession()?.RefreshToken);
        Assert.Equal(_rotated.AccessToken, read.Written?.AccessToken);
    }
}
