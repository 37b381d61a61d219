/*
 * Keeps one runtime-state row per monitored folder and rule pair, recording when the rule last
 * fired, when it last finished, and its last outcome. Every method opens its own short-lived
 * context from the factory, looks the row up by both ids, and inserts it when it is missing, so
 * callers never need to create it first.
 */
using Microsoft.EntityFrameworkCore;
using cydetra.guardian.Application.Abstractions;
using cydetra.guardian.Domain.Entities;
using cydetra.guardian.Infrastructure.Data;

namespace cydetra.guardian.Infrastructure.Services;

public sealed class RuleRuntimeStateService : IRuleRuntimeStateService
{
    private readonly IDbContextFactory<GuardianDbContext> _dbContextFactory;

    public RuleRuntimeStateService(IDbContextFactory<GuardianDbContext> dbContextFactory)
    {
        _dbContextFactory = dbContextFactory;
    }

    /// <summary>
    /// Returns the existing row, or inserts and saves a new one. The entity is returned after its
    /// context has been disposed, so later changes to it are not tracked.
    /// </summary>
    public async Task<RuleRuntimeState> GetOrCreateAsync(Guid monitoredFolderId, Guid ruleDefinitionId, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var state = await db.RuleRuntimeStates
            .FirstOrDefaultAsync(x => x.MonitoredFolderId == monitoredFolderId && x.RuleDefinitionId == ruleDefinitionId, cancellationToken);

        if (state is not null)
        {
            return state;
        }

        state = new RuleRuntimeState
        {
            MonitoredFolderId = monitoredFolderId,
            RuleDefinitionId = ruleDefinitionId
        };

        db.RuleRuntimeStates.Add(state);
        await db.SaveChangesAsync(cancellationToken);
        return state;
    }

    /// <summary>
    /// Sets the trigger time and replaces LastOutcome, so calling without an outcome clears any
    /// earlier one.
    /// </summary>
    public async Task TouchTriggeredAsync(Guid monitoredFolderId, Guid ruleDefinitionId, string? outcome = null, CancellationToken cancellationToken = default)
    {
        await UpdateStateAsync(monitoredFolderId, ruleDefinitionId, state =>
        {
            state.LastTriggeredUtc = DateTimeOffset.UtcNow;
            state.LastOutcome = outcome;
        }, cancellationToken);
    }

    /// <summary>
    /// Same as the trigger update but stamps LastCompletedUtc. It also overwrites LastOutcome,
    /// including with null.
    /// </summary>
    public async Task TouchCompletedAsync(Guid monitoredFolderId, Guid ruleDefinitionId, string? outcome = null, CancellationToken cancellationToken = default)
    {
        await UpdateStateAsync(monitoredFolderId, ruleDefinitionId, state =>
        {
            state.LastCompletedUtc = DateTimeOffset.UtcNow;
            state.LastOutcome = outcome;
        }, cancellationToken);
    }

    /// <summary>
    /// Finds or adds the row, applies the change, then saves once, so a new row is inserted already
    /// carrying the update.
    /// </summary>
    private async Task UpdateStateAsync(
        Guid monitoredFolderId,
        Guid ruleDefinitionId,
        Action<RuleRuntimeState> update,
        CancellationToken cancellationToken)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var state = await db.RuleRuntimeStates
            .FirstOrDefaultAsync(x => x.MonitoredFolderId == monitoredFolderId && x.RuleDefinitionId == ruleDefinitionId, cancellationToken);

        if (state is null)
        {
            state = new RuleRuntimeState
            {
                MonitoredFolderId = monitoredFolderId,
                RuleDefinitionId = ruleDefinitionId
            };
            db.RuleRuntimeStates.Add(state);
        }

        update(state);
        await db.SaveChangesAsync(cancellationToken);
    }
}
