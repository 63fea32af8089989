/*
 * Shows a window with an enrollment command and an install one-liner for the chosen OS, each with
 * a copy button that reports the result in a status line. The OS radio buttons pick which install
 * string and which localized body text appear. Configure supplies the strings and then runs the
 * same selection update again. A culture-change subscription re-localizes the body and plan-usage
 * text on the UI thread, and it is removed when the window closes.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

public partial class ConnectServerDialog : Window
{
    private string _installLinux = string.Empty;
    private string _installWindows = string.Empty;
    private Func<string>? _planUsageSource;

    /// <summary>
    /// Set by Closed so that a culture-change callback already posted to the dispatcher does
    /// nothing once the window is gone.
    /// </summary>
    private bool _isClosed;

    public ConnectServerDialog()
    {
        InitializeComponent();
        CloseButton.Click += (_, _) => Close();
        EscapeDismiss.Bind(this, CloseButton);
        CopyButton.Click += async (_, _) => await CopyAsync(CommandBox.Text);
        CopyInstallButton.Click += async (_, _) => await CopyAsync(InstallBox.Text);
        OsLinuxRadio.IsCheckedChanged += (_, _) => UpdateOsSelection();
        OsWindowsRadio.IsCheckedChanged += (_, _) => UpdateOsSelection();
        Loc.Instance.CultureChanged += OnCultureChanged;
        Closed += (_, _) =>
        {
            _isClosed = true;
            Loc.Instance.CultureChanged -= OnCultureChanged;
        };
        // Runs before Configure, so until then the install box holds empty strings.
        UpdateOsSelection();
    }

    /// <summary>Populates the install one-liners and enrollment command.</summary>
    public void Configure(
        string installLinux,
        string installWindows,
        string enrollCommand,
        string? planUsage = null,
        Func<string>? planUsageSource = null)
    {
        _installLinux = installLinux;
        _installWindows = installWindows;
        _planUsageSource = planUsageSource;
        CommandBox.Text = enrollCommand;
        // A source function takes priority over the fixed planUsage string, and it is kept so the
        // text can be recomputed when the culture changes.
        ApplyPlanUsage(planUsageSource != null ? planUsageSource() : planUsage);
        UpdateOsSelection();
    }

    private void OnCultureChanged()
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (_isClosed)
                return;
            UpdateBodyText();
            if (_planUsageSource != null)
                ApplyPlanUsage(_planUsageSource());
        });
    }

    private void ApplyPlanUsage(string? planUsage)
    {
        PlanUsageText.Text = planUsage;
        // Null, empty or whitespace-only text such as "  " hides the line.
        PlanUsageText.IsVisible = !string.IsNullOrWhiteSpace(planUsage);
    }

    private void UpdateOsSelection()
    {
        UpdateInstallBox();
        UpdateBodyText();
    }

    private void UpdateInstallBox()
    {
        // Any state other than Windows checked, including an unset (null) radio, falls back to the
        // Linux string.
        InstallBox.Text = OsWindowsRadio.IsChecked == true ? _installWindows : _installLinux;
    }

    private void UpdateBodyText()
    {
        BodyText.Text = Loc.T(OsWindowsRadio.IsChecked == true
            ? "ConnectServer_Body_Windows"
            : "ConnectServer_Body");
    }

    private async Task CopyAsync(string text)
    {
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard == null)
        {
            StatusText.Text = Loc.T("Main_CopyFailed");
            return;
        }

        // A null box text is copied as an empty string.
        var ok = await ClipboardCopy.TrySetTextAsync(clipboard, text ?? string.Empty);
        StatusText.Text = Loc.T(ok ? "ConnectServer_Copied" : "Main_CopyFailed");
    }
}
