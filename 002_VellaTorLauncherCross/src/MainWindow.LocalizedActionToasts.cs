/*
 * Shows action toasts built from localization keys and records the keys, arguments and dismissal
 * handle of the toast on screen. When the culture changes, the toast's title, body and accessible
 * name are re-rendered in the new culture. The record is set only once the card is actually shown,
 * and it is dropped after that card has been replaced or hidden.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Threading;
using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross;

/// A brief action toast is transient, but it must not retain the UI culture that
/// happened to be active when it was created.
partial class MainWindow
{
    void InitializeLocalizedActionToasts()
    {
        Loc.Instance.CultureChanged += RelocalizeActionToast;
        Closed += (_, _) => Loc.Instance.CultureChanged -= RelocalizeActionToast;
    }

    void ShowLocalizedToast(
        string titleKey,
        string bodyKey,
        object?[]? args = null,
        bool failure = false,
        bool userAction = true)
    {
        var values = args ?? [];
        string title = Loc.T(titleKey);
        string body = Loc.TF(bodyKey, values);
        DeliverNotificationCard(failure ? NotificationCategory.ShellActionFailed : NotificationCategory.ShellActionDone, title, body, userAction,
            dismissal =>
            {
                _localizedActionToast = new LocalizedActionToast(titleKey, bodyKey, values, failure, dismissal);
                RelocalizeActionToast();
            });
        AppendLog(body);
    }

    void RelocalizeActionToast()
    {
        // Culture events may arrive off the UI thread, so the work is re-posted there.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(RelocalizeActionToast);
            return;
        }

        if (_isClosing || _localizedActionToast is not { } record) return;

        // A different dismissal handle means another card now owns the surface, so this stale
        // record must not overwrite that card's text.
        if (record.Dismissal != _notificationDismissal || !InAppNotificationCard.IsVisible)
        {
            _localizedActionToast = null;
            return;
        }

        string title = Loc.T(record.TitleKey);
        string body = Loc.TF(record.BodyKey, record.Args);
        InAppNotificationTitle.Text = title;
        InAppNotificationBody.Text = body;
        var category = record.Failure ? NotificationCategory.ShellActionFailed : NotificationCategory.ShellActionDone;
        AutomationProperties.SetName(InAppNotificationCard, $"{Loc.T(NotificationPresentation(category).LabelKey)}: {title}. {body}");
    }
}
