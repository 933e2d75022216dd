using Jaltatec.Core.Notifications;
using Microsoft.UI.Xaml;

namespace Jaltatec_App.Notifications;

/// <summary>
/// How a notification row looks and what its buttons do.
/// </summary>
internal sealed record NotificationRowOptions(
    ElementTheme Theme,
    bool ShowTime,
    Action Activate,
    Action<int> RunAction,
    Action Close,
    string CloseLabel,
    Func<NotificationAction, bool> CanRun );
