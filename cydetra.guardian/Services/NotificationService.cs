/*
 * Shows notifications as message boxes on the UI thread, with title and message resolved as
 * string resources. NotifyAsync waits until the box is closed; NotifyToastAsync returns at once.
 */
using System.Windows;
using cydetra.guardian.Application.Abstractions;
using cydetra.guardian.Domain.Enums;
using cydetra.guardian.Helpers;

namespace cydetra.guardian.Services;

public sealed class NotificationService : INotificationService
{
    public Task NotifyAsync(string title, string message, NotificationSeverity severity, CancellationToken cancellationToken = default)
    {
        return System.Windows.Application.Current.Dispatcher
            .InvokeAsync(() => Show(title, message), System.Windows.Threading.DispatcherPriority.Normal, cancellationToken)
            .Task;
    }

    public Task NotifyToastAsync(string title, string message, NotificationSeverity severity, CancellationToken cancellationToken = default)
    {
        System.Windows.Application.Current.Dispatcher.BeginInvoke(() => Show(title, message));
        return Task.CompletedTask;
    }

    private static void Show(string title, string message)
    {
        MessageBox.Show(LocalizationHelper.GetString(message), LocalizationHelper.GetString(title), MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
