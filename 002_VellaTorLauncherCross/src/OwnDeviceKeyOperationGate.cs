using Avalonia.Controls;
using VellaTor.Launcher.Cross.Services.ContactClipboard;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// One own-device key operation at a time (recovery, approval, grant), at most one code
/// comparison prompt, and at most one code window on screen.
/// </summary>
internal sealed class OwnDeviceKeyOperationGate
{
    private int _busy;
    private int _confirmOpen;

    public bool Busy => Volatile.Read(ref _busy) != 0;

    public bool ConfirmOpen => Volatile.Read(ref _confirmOpen) != 0;

    /// <summary>The code window on screen, if any.</summary>
    public Window? ActiveCodeWindow { get; private set; }

    /// <summary>Runs <paramref name="work"/> unless another operation holds the gate; false when it did not run.</summary>
    public async Task<bool> TryRunAsync(Func<Task> work)
    {
        if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0) return false;
        try
        {
            await work();
            return true;
        }
        finally
        {
            Volatile.Write(ref _busy, 0);
        }
    }

    /// <summary>Shows one code comparison prompt; a second prompt while one is open answers false.</summary>
    public async Task<bool> ConfirmAsync(Func<Task<bool>> confirm)
    {
        if (Interlocked.CompareExchange(ref _confirmOpen, 1, 0) != 0) return false;
        try
        {
            return await confirm();
        }
        finally
        {
            Volatile.Write(ref _confirmOpen, 0);
        }
    }

    /// <summary>Shows <paramref name="window"/> in place of any code window already open.</summary>
    public void ShowCode(Window window)
    {
        CloseCode();
        ActiveCodeWindow = window;
        window.Closed += (_, _) =>
        {
            if (ReferenceEquals(ActiveCodeWindow, window)) ActiveCodeWindow = null;
        };
        window.Show();
    }

    public void CloseCode()
    {
        var window = ActiveCodeWindow;
        ActiveCodeWindow = null;
        window?.Close();
    }

    /// <summary>Closes <paramref name="window"/> only while it is still the code window on screen.</summary>
    public void CloseCodeIfShowing(IOwnDeviceKeyCodeWindow window)
    {
        if (ReferenceEquals(ActiveCodeWindow, window)) CloseCode();
    }
}
