/*
 * Runs one rule step on one watched entry; with dryRun set it only reports the step and changes
 * nothing.
 */
using cydetra.guardian.Application.Models;
using cydetra.guardian.Domain.Entities;

namespace cydetra.guardian.Application.Abstractions;

public interface IActionExecutor
{
    Task<ActionExecutionResult> ExecuteAsync(RuleDefinition rule, RuleAction action, FileSystemEntryContext item, bool dryRun, CancellationToken cancellationToken = default);
}
