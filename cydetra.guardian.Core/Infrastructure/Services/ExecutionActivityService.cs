/*
 * Tracks which folders and rules are running with thread-safe reference counts. BeginFolder and
 * BeginRule raise the counts and return a scope whose Dispose lowers them again, so callers can
 * wrap work in using blocks. ActivityChanged fires after every start and end, and the query
 * methods read the current counts.
 */
using cydetra.guardian.Application.Abstractions;
using System.Collections.Concurrent;

namespace cydetra.guardian.Infrastructure.Services;

public sealed class ExecutionActivityService : IExecutionActivityService
{
    /// <summary>
    /// Number of open scopes per id. A key exists only while its count is at least 1.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, int> _runningFolders = new();
    private readonly ConcurrentDictionary<Guid, int> _runningRules = new();
    /// <summary>
    /// The most recently started rule in each folder.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Guid> _currentRuleByFolder = new();

    public event EventHandler? ActivityChanged;

    public IDisposable BeginFolder(Guid folderId)
    {
        Increment(_runningFolders, folderId);
        RaiseChanged();

        return new Scope(() =>
        {
            Decrement(_runningFolders, folderId);
            RaiseChanged();
        });
    }

    /// <summary>
    /// A rule also counts toward its folder, so IsFolderRunning stays true while any of the
    /// folder's rules run.
    /// </summary>
    public IDisposable BeginRule(Guid folderId, Guid ruleId)
    {
        Increment(_runningFolders, folderId);
        Increment(_runningRules, ruleId);
        _currentRuleByFolder[folderId] = ruleId;
        RaiseChanged();

        return new Scope(() =>
        {
            Decrement(_runningRules, ruleId);
            Decrement(_runningFolders, folderId);

            // The entry is cleared only if it still names this rule. If rule A starts, then rule B
            // in the same folder, ending A leaves B as the current rule.
            if (_currentRuleByFolder.TryGetValue(folderId, out var currentRuleId) && currentRuleId == ruleId)
            {
                _currentRuleByFolder.TryRemove(new KeyValuePair<Guid, Guid>(folderId, ruleId));
            }

            RaiseChanged();
        });
    }

    public bool IsFolderRunning(Guid folderId)
    {
        return _runningFolders.TryGetValue(folderId, out var value) && value > 0;
    }

    public bool IsRuleRunning(Guid ruleId)
    {
        return _runningRules.TryGetValue(ruleId, out var value) && value > 0;
    }

    public Guid? GetCurrentRuleId(Guid folderId)
    {
        return _currentRuleByFolder.TryGetValue(folderId, out var ruleId) ? ruleId : null;
    }

    private static void Increment(ConcurrentDictionary<Guid, int> source, Guid id)
    {
        source.AddOrUpdate(id, 1, (_, current) => current + 1);
    }

    /// <summary>
    /// The loop retries when another thread changes the count between the read and the write. A
    /// count of 1 removes the key instead of storing 0, and a missing key is ignored.
    /// </summary>
    private static void Decrement(ConcurrentDictionary<Guid, int> source, Guid id)
    {
        while (true)
        {
            if (!source.TryGetValue(id, out var current))
            {
                return;
            }

            if (current <= 1)
            {
                if (source.TryRemove(new KeyValuePair<Guid, int>(id, current)))
                {
                    return;
                }

                continue;
            }

            if (source.TryUpdate(id, current - 1, current))
            {
                return;
            }
        }
    }

    /// <summary>
    /// Handlers run synchronously on the thread that started or ended the scope.
    /// </summary>
    private void RaiseChanged()
    {
        ActivityChanged?.Invoke(this, EventArgs.Empty);
    }

    private sealed class Scope : IDisposable
    {
        private readonly Action _disposeAction;
        private int _disposed;

        public Scope(Action disposeAction)
        {
            _disposeAction = disposeAction;
        }

        public void Dispose()
        {
            // Exchange guarantees the action runs once, even if Dispose is called repeatedly or
            // from several threads.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                _disposeAction();
            }
        }
    }
}
