/*
 * Whether the entry an action runs on is a file or a directory.
 */
namespace cydetra.guardian.Domain.Enums;

public enum FileSystemItemKind
{
    File,
    Directory
}
