/*
 * Runs a script step for one entry; the value the script's run(ctx) returns becomes the result
 * Message.
 */
using cydetra.guardian.Application.Models;
using cydetra.guardian.Domain.Entities;

namespace cydetra.guardian.Application.Abstractions;

public interface IJavaScriptActionService
{
    Task<ActionExecutionResult> ExecuteAsync(MonitoredFolder folder, FileSystemEntryContext item, string configurationJson, bool dryRun, CancellationToken cancellationToken = default);
}
