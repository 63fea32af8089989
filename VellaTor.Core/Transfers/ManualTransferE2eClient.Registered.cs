namespace VellaTor.Core.Transfers;

/// <summary>This device's key as the account's device list registers it: its key root and device entry.</summary>
public sealed record ManualTransferRegisteredState(ManualTransferKeyRoot Root, ManualTransferPreflightDevice Device);

public sealed partial class ManualTransferE2eClient
{
    /// <summary>
    /// Reads this device's registered key from the account's device list. With
    /// <paramref name="requireTrusted"/> the registered key must be this device's local key, otherwise
    /// the state is refused as a key mismatch; a device with no registered key is refused either way.
    /// </summary>
    public async Task<ManualTransferRegisteredState> GetRegisteredStateAsync(
        ManualTransferControl control, CancellationToken ct, bool requireTrusted = false)
    {
        var self = (await ReadDevicesAsync(control, ct)).FirstOrDefault(d => d.Id == DeviceId);
        if (self.Key is null)
            throw new ManualTransferE2eException("manual_e2e_local_key_unavailable");
        if (requireTrusted && _readDeviceKey()?.ExportPublicKeyBase64() != self.Key)
        {
            _refreshRecoveryStatus();
            throw new ManualTransferE2eException("manual_e2e_local_key_mismatch", accountScoped: false);
        }
        return new ManualTransferRegisteredState(new ManualTransferKeyRoot(KeyHash(self.Key), self.Revision),
            new ManualTransferPreflightDevice(DeviceId, self.Key, self.Revision));
    }
}
