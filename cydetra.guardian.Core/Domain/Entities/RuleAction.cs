/*
 * One step of a rule: what to do, with its settings as a flat JSON object of strings.
 */
using cydetra.guardian.Domain.Enums;

namespace cydetra.guardian.Domain.Entities;

public sealed class RuleAction
{
    public RuleActionType ActionType { get; set; }
    public string ConfigurationJson { get; set; } = "{}";
}
