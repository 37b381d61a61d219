/*
 * A rule of a monitored folder. Its actions run against the folder's items; the folder is handed
 * on to script actions as their context.
 */
namespace cydetra.guardian.Domain.Entities;

public sealed class RuleDefinition
{
    public MonitoredFolder? MonitoredFolder { get; set; }
}
