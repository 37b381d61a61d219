/*
 * Archive work: packing a file into an archive, unpacking one into a folder, running a callback on
 * an extracted copy, and sweeping unused copies, which startup runs before any dialog opens.
 */
using cydetra.guardian.Application.Models;

namespace cydetra.guardian.Application.Abstractions;

public interface IArchiveService
{
    Task<string> CreateZipAsync(string sourcePath, string targetZipPath, CancellationToken cancellationToken = default);
    Task<string> ExtractZipAsync(string zipPath, string destinationPath, CancellationToken cancellationToken = default);
    Task<ArchivePipelineResult> ProcessWorkspaceAsync(string archivePath, string backupDirectory, Func<string, CancellationToken, Task> workspaceAction, CancellationToken cancellationToken = default);
    Task CleanupInactiveWorkspacesAsync(CancellationToken cancellationToken = default);
}
