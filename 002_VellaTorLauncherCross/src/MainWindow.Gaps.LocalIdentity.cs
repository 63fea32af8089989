namespace VellaTor.Launcher.Cross;

// This device as the relay knows it: its id and the public key it registered.
public partial class MainWindow
{
    private sealed record LocalDeviceIdentity(string DeviceId, string PublicKeyHex);

    // The key is the one GetDevicePublicKey registers at sign-in, as hex.
    private LocalDeviceIdentity _localIdentity =>
        new(_deviceId ?? string.Empty, Convert.ToHexString(Convert.FromBase64String(GetDevicePublicKey() ?? string.Empty)));
}
