/*
 * How a monitored folder is reached; Local is the only kind.
 */
namespace cydetra.guardian.Domain.Enums;

public enum FolderSourceKind
{
    Local
}
