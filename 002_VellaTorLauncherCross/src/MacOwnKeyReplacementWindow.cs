using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using VellaTor.Core.Crypto;
using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// Asks before this Mac's own keys are replaced: shows the pairing codes of the key the account
/// knows and of the replacement, so the change of identity is approved explicitly.
/// </summary>
public sealed class MacOwnKeyReplacementWindow : Window
{
    private bool _approved;

    private MacOwnKeyReplacementWindow(string expectedPublicKey, string replacementPublicKey)
    {
        Title = Loc.T("MacReplacement_Title");
        Width = 460;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var cancel = new Button { Content = Loc.T("Main_Cancel"), IsCancel = true, IsDefault = true };
        var replace = new Button { Content = Loc.T("MacReplacement_Replace") };
        cancel.Click += (_, _) => Close();
        replace.Click += (_, _) =>
        {
            _approved = true;
            Close();
        };
        Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(16),
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = Loc.T("MacReplacement_ConsentBody"), TextWrapping = TextWrapping.Wrap },
                new TextBlock { Text = Loc.T("MacReplacement_CurrentKeyFmt", Code(expectedPublicKey)), TextWrapping = TextWrapping.Wrap },
                new TextBlock { Text = Loc.T("MacReplacement_NewKeyFmt", Code(replacementPublicKey)), TextWrapping = TextWrapping.Wrap },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Children = { cancel, replace },
                },
            },
        };
    }

    /// <summary>
    /// True only when the user chose to replace; closing, cancelling or <paramref name="cancellationToken"/>
    /// give false.
    /// </summary>
    public static Task<bool> ConfirmChangedIdentityAsync(
        Window owner, string expectedPublicKey, string replacementPublicKey, CancellationToken cancellationToken)
        => Dispatcher.UIThread.InvokeAsync(async () =>
        {
            if (cancellationToken.IsCancellationRequested) return false;
            var dialog = new MacOwnKeyReplacementWindow(expectedPublicKey, replacementPublicKey);
            using var registration = cancellationToken.Register(() => Dispatcher.UIThread.Post(dialog.Close));
            await dialog.ShowDialog(owner);
            return dialog._approved && !cancellationToken.IsCancellationRequested;
        });

    // The pairing code of a key; a key that is not a P-256 public key is shown as given.
    private static string Code(string publicKey) => PairingFingerprint.TryFromPublicKeyBase64(publicKey) ?? publicKey;
}
