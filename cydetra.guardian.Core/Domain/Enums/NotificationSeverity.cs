/*
 * A notification's level; the WPF notification service shows every one as information.
 */
namespace cydetra.guardian.Domain.Enums;

public enum NotificationSeverity
{
    Info
}
