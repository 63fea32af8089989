namespace VellaTor.Launcher.Cross.Services;

/// <summary>Body of POST /devices/me/e2e-public-key: this device and its public key (base64).</summary>
public sealed record DeviceE2ePublicKeyRequest(string DeviceId, string PublicKey);
