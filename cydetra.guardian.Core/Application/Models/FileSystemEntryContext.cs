/*
 * The watched-folder entry an action runs on. RelativePath is taken from RootFolderPath, the
 * monitored folder's own path; PreviousPath is set for a renamed entry.
 */
using cydetra.guardian.Domain.Enums;

namespace cydetra.guardian.Application.Models;

public sealed class FileSystemEntryContext
{
    public string FullPath { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Extension { get; init; } = string.Empty;
    public string DirectoryPath { get; init; } = string.Empty;
    public string RootFolderPath { get; init; } = string.Empty;
    public string RelativePath { get; init; } = string.Empty;
    public string? PreviousPath { get; init; }
    public FileSystemItemKind ItemKind { get; init; }
    public long SizeInBytes { get; init; }
    public DateTimeOffset CreatedUtc { get; init; }
    public DateTimeOffset LastWriteUtc { get; init; }
}
