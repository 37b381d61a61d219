/*
 * The state of a journal job; the CSV export writes its name.
 */
namespace cydetra.guardian.Domain.Enums;

public enum ExecutionStatus
{
    Running,
    Succeeded,
    Failed
}
