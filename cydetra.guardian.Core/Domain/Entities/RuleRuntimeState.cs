/*
 * The runtime record of one rule in one monitored folder: when it last fired, when it last
 * finished, and the outcome of the latest of the two.
 */
namespace cydetra.guardian.Domain.Entities;

public sealed class RuleRuntimeState
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid MonitoredFolderId { get; set; }
    public Guid RuleDefinitionId { get; set; }
    public DateTimeOffset? LastTriggeredUtc { get; set; }
    public DateTimeOffset? LastCompletedUtc { get; set; }
    public string? LastOutcome { get; set; }
}
