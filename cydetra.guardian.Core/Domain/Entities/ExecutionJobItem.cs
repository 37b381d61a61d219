/*
 * One item handled by a journal job. Deleting a folder's history removes these with their jobs.
 */
namespace cydetra.guardian.Domain.Entities;

public sealed class ExecutionJobItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ExecutionJobId { get; set; }
}
