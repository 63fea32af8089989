using Avalonia.Controls;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    /// <summary>
    /// Rebuilds the send-target list from the current targets only when their ids or names
    /// changed; the chosen device stays chosen while it is still listed.
    /// </summary>
    private void RefreshSendTargetDropdownIfChanged()
    {
        var targets = _manualTransferTargets?.ToList() ?? [];
        var signature = string.Join('\n', targets.Select(target => target.DeviceId + "\t" + target.DeviceName));
        if (string.Equals(signature, _sendTargetDeviceSignature, StringComparison.Ordinal)) return;
        _sendTargetDeviceSignature = signature;
        var selectedId = (SendTargetDeviceComboBox.SelectedItem as ComboBoxItem)?.Tag as string;
        SendTargetDeviceComboBox.Items.Clear();
        foreach (var target in targets)
        {
            var item = new ComboBoxItem { Content = target.DeviceName, Tag = target.DeviceId };
            SendTargetDeviceComboBox.Items.Add(item);
            if (string.Equals(target.DeviceId, selectedId, StringComparison.OrdinalIgnoreCase))
                SendTargetDeviceComboBox.SelectedItem = item;
        }
    }
}
