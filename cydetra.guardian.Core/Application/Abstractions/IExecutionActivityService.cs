/*
 * Reports running folders and rules; as one shared instance, every caller sees the same state and
 * the same ActivityChanged event.
 */
namespace cydetra.guardian.Application.Abstractions;

public interface IExecutionActivityService
{
    event EventHandler? ActivityChanged;
    IDisposable BeginFolder(Guid folderId);
    IDisposable BeginRule(Guid folderId, Guid ruleId);
    bool IsFolderRunning(Guid folderId);
    bool IsRuleRunning(Guid ruleId);
    Guid? GetCurrentRuleId(Guid folderId);
}
