/*
 * What a workspace pass returns: the archive, its working folder, and any backup made.
 */
namespace cydetra.guardian.Application.Models;

public sealed class ArchivePipelineResult
{
    public string ArchivePath { get; init; } = string.Empty;
    public string WorkspacePath { get; init; } = string.Empty;
    public string? BackupPath { get; init; }
}
