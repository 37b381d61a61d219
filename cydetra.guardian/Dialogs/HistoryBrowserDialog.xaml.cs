/*
 * Shows past job runs in a grid that can be filtered by status and trigger. The constructor fills
 * both filter combos with an "all" entry followed by every enum value. On Loaded, up to 1000
 * recent jobs are fetched from the journal service, folder names are read in a separate database
 * query, and both are merged into one in-memory list. ApplyFilter then rebuilds the grid from that
 * list on each filter change, newest first.
 */
using Microsoft.EntityFrameworkCore;
using cydetra.guardian.Application.Abstractions;
using cydetra.guardian.Domain.Entities;
using cydetra.guardian.Domain.Enums;
using cydetra.guardian.Infrastructure.Data;
using cydetra.Controls.CydetraWindowNS;
using System.ComponentModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;

namespace cydetra.guardian.Dialogs;

public partial class HistoryBrowserDialog : CydetraDlgWindow
{
    private readonly IExecutionJournalService _journalService;
    private readonly IDbContextFactory<GuardianDbContext> _dbContextFactory;

    #region // Fields — List<> Datenhalter

    /// <summary>
    /// A flat row for the grid: the job's fields plus the resolved folder name, with null error
    /// text turned into an empty string.
    /// </summary>
    private sealed class HistoryRowItem
    {
        public DateTimeOffset StartedUtc { get; init; }
        public string FolderName { get; init; } = string.Empty;
        public ExecutionStatus Status { get; init; }
        public TriggerSource TriggerSource { get; init; }
        public int AffectedItemCount { get; init; }
        public long DurationMs { get; init; }
        public string ErrorMessage { get; init; } = string.Empty;
    }

    /// <summary>
    /// Replaced as a whole on load; until then it is empty, so filtering yields an empty grid.
    /// </summary>
    private List<HistoryRowItem> _allItems = [];

    #endregion

    #region // Konstruktion, Initialisierung und Finalisierung

    public HistoryBrowserDialog(IExecutionJournalService journalService)
    {
        InitializeComponent();
        _journalService = journalService;
        _dbContextFactory = App.GetRequiredService<IDbContextFactory<GuardianDbContext>>();
        // Runs before the window is loaded, so each combo's initial selection of index 0 is
        // already set when ApplyFilter first reads it.
        BuildFilterCombos();

        Loaded += HistoryBrowserDialog_Loaded;
    }

    private async void HistoryBrowserDialog_Loaded(object sender, RoutedEventArgs e)
    {
        IReadOnlyList<ExecutionJob> jobs = await _journalService.GetRecentJobsAsync(1000);

        // Ordnernamen gesondert laden
        Dictionary<Guid, string> folderLookup;
        // A short-lived context used only for the folder lookup; it is disposed before the rows
        // are built.
        await using (GuardianDbContext db = await _dbContextFactory.CreateDbContextAsync())
        {
            var folders = await db.MonitoredFolders
                .Select(f => new { f.Id, f.DisplayName })
                .ToListAsync();

            folderLookup = folders.ToDictionary(x => x.Id, x => x.DisplayName);
        }

        // A job with no folder id, or with an id missing from the lookup, gets an empty folder
        // name.
        _allItems = jobs.Select(x => new HistoryRowItem
        {
            StartedUtc = x.StartedUtc,
            FolderName = x.MonitoredFolderId.HasValue && folderLookup.TryGetValue(x.MonitoredFolderId.Value, out string? name) ? name : string.Empty,
            Status = x.Status,
            TriggerSource = x.TriggerSource,
            AffectedItemCount = x.AffectedItemCount,
            DurationMs = x.DurationMs,
            ErrorMessage = x.ErrorMessage ?? string.Empty
        }).ToList();

        ApplyFilter();
    }

    private void Filter_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Combo selections set during construction arrive before load, when there are no rows yet
        // to filter.
        if (!IsLoaded)
        {
            return;
        }

        ApplyFilter();
    }

    #endregion

    #region // Methoden

    private void BuildFilterCombos()
    {
        string allDisplay = TryFindResource("Filter_All") as string ?? "Alle";

        // The first entry carries null, which ApplyFilter treats as "no restriction" for that
        // field.
        var statusOptions = new List<FilterOption<ExecutionStatus?>>
        {
            new(allDisplay, null)
        };
        statusOptions.AddRange(
            Enum.GetValues<ExecutionStatus>()
                .Select(x => new FilterOption<ExecutionStatus?>(x.ToString(), x)));

        StatusFilterCombo.ItemsSource = statusOptions;
        StatusFilterCombo.SelectedIndex = 0;

        var triggerOptions = new List<FilterOption<TriggerSource?>>
        {
            new(allDisplay, null)
        };
        triggerOptions.AddRange(
            Enum.GetValues<TriggerSource>()
                .Select(x => new FilterOption<TriggerSource?>(x.ToString(), x)));

        TriggerFilterCombo.ItemsSource = triggerOptions;
        TriggerFilterCombo.SelectedIndex = 0;
    }

    private sealed record FilterOption<T>(string DisplayName, T Value);

    private void ApplyFilter()
    {
        // Null when the "all" entry or nothing is selected, so the matching Where clause lets
        // every row through.
        ExecutionStatus? selectedStatus = (StatusFilterCombo.SelectedItem as FilterOption<ExecutionStatus?>)?.Value;
        TriggerSource? selectedTrigger = (TriggerFilterCombo.SelectedItem as FilterOption<TriggerSource?>)?.Value;

        HistoryGrid.ItemsSource = _allItems
            .Where(x => !selectedStatus.HasValue || x.Status == selectedStatus.Value)
            .Where(x => !selectedTrigger.HasValue || x.TriggerSource == selectedTrigger.Value)
            .OrderByDescending(x => x.StartedUtc)
            .ToList();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    #endregion
}
