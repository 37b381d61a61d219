/*
 * One run of a folder's rules as the execution journal keeps it. A job without a folder id
 * belongs to no monitored folder.
 */
using cydetra.guardian.Domain.Enums;

namespace cydetra.guardian.Domain.Entities;

public sealed class ExecutionJob
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid? MonitoredFolderId { get; set; }
    public DateTimeOffset StartedUtc { get; set; }
    public ExecutionStatus Status { get; set; }
    public TriggerSource TriggerSource { get; set; }
    public int AffectedItemCount { get; set; }
    public long DurationMs { get; set; }
    public string? ErrorMessage { get; set; }
}
