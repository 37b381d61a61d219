/*
 * The kind of a rule step; the executor tests below cover each one except ArrangeDesktopIcons.
 */
namespace cydetra.guardian.Domain.Enums;

public enum RuleActionType
{
    Copy,
    Move,
    SafeDelete,
    Rename,
    SortIntoSubfolder,
    RemoveEmptyFolders,
    Notify,
    ToastNotify,
    Log,
    CreateZip,
    ExtractZip,
    ProcessZipWorkspace,
    RunJavaScript,
    ArrangeDesktopIcons
}
