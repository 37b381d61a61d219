/*
 * The record of one extracted copy of an archive. It stays active while work runs in the folder,
 * and CleanedUpUtc tells the cleanup sweep when the folder was let go.
 */
namespace cydetra.guardian.Domain.Entities;

public sealed class ArchiveWorkspace
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string ArchivePath { get; set; } = string.Empty;
    public string WorkspacePath { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public string Mode { get; set; } = string.Empty;
    public DateTimeOffset? CleanedUpUtc { get; set; }
}
