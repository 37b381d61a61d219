/*
 * A folder the program watches. Rules and journal entries refer to it by Id, the dialogs show its
 * DisplayName, and actions resolve their paths against PhysicalPath.
 */
using cydetra.guardian.Domain.Enums;

namespace cydetra.guardian.Domain.Entities;

public sealed class MonitoredFolder
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string DisplayName { get; set; } = string.Empty;
    public string PhysicalPath { get; set; } = string.Empty;
    public FolderSourceKind SourceKind { get; set; }
}
