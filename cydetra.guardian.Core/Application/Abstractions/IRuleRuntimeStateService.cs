/*
 * Reads and updates the RuleRuntimeState record of one rule in one monitored folder; each method
 * finds it by both ids, and the Touch calls take an optional outcome text.
 */
using cydetra.guardian.Domain.Entities;

namespace cydetra.guardian.Application.Abstractions;

public interface IRuleRuntimeStateService
{
    Task<RuleRuntimeState> GetOrCreateAsync(Guid monitoredFolderId, Guid ruleDefinitionId, CancellationToken cancellationToken = default);
    Task TouchTriggeredAsync(Guid monitoredFolderId, Guid ruleDefinitionId, string? outcome = null, CancellationToken cancellationToken = default);
    Task TouchCompletedAsync(Guid monitoredFolderId, Guid ruleDefinitionId, string? outcome = null, CancellationToken cancellationToken = default);
}
