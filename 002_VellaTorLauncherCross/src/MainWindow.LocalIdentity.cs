namespace VellaTor.Launcher.Cross;

// This device as the relay knows it: its id and the public key it registered.
public partial class MainWindow
{
    private sealed record LocalDeviceIdentity(string DeviceId, string PublicKeyHex);

    // The key is the device's E2E public key, as published to the relay (its rosters' publicKeyHex), as hex.
    private LocalDeviceIdentity _localIdentity =>
        new(_deviceId ?? string.Empty, Convert.ToHexString(Convert.FromBase64String(TryGetOwnE2ePublicKey() ?? string.Empty)));
}
