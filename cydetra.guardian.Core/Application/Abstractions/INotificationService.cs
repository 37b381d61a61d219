using cydetra.guardian.Domain.Enums;

namespace cydetra.guardian.Application.Abstractions;

/// <summary>
/// Title and message are either string resource keys or plain text.
/// </summary>
public interface INotificationService
{
    Task NotifyAsync(string title, string message, NotificationSeverity severity, CancellationToken cancellationToken = default);
    Task NotifyToastAsync(string title, string message, NotificationSeverity severity, CancellationToken cancellationToken = default);
}
