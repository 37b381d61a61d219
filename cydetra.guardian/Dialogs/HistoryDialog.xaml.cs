/*
 * Keeps every run it was given as row items and shows a filtered, newest-first view of them in the
 * grid. The constructor resolves the journal service, sets the title, fills both filter combos and
 * then loads the rows. Changing either combo re-filters the kept list without asking the service
 * again. Clearing deletes the folder's history through the service, reports the counts and freed
 * megabytes, then reloads up to 200 recent runs, while export writes this folder's history to a
 * CSV path the user picks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using cydetra.Controls.CydetraWindowNS;
using cydetra.guardian.Application.Abstractions;
using cydetra.guardian.Application.Models;
using cydetra.guardian.Domain.Entities;
using cydetra.guardian.Domain.Enums;
using cydetra.guardian.Helpers;

namespace cydetra.guardian.Dialogs;

public partial class HistoryDialog : CydetraDlgWindow
{
    private readonly Guid _folderId;
    private readonly string _folderName;
    private readonly IExecutionJournalService _journalService;
    /// <summary>
    /// Unfiltered rows for the current folder; only SetItems replaces it, and every filter pass
    /// reads from it.
    /// </summary>
    private List<HistoryRowItem> _allItems = new();

    public HistoryDialog(IEnumerable<ExecutionJob> items, Guid folderId, string folderName)
    {
        InitializeComponent();
        _folderId = folderId;
        _folderName = folderName;
        _journalService = App.GetRequiredService<IExecutionJournalService>();
        // If the resource is missing, the fallback format is used, with the folder name filling
        // {0}.
        var title = string.Format(TryFindResource("HistoryDialog_TitleForFolder") as string ?? "Verlauf für {0}", _folderName);
        Title = title;
        HeaderText = title;
        // Combos are filled before the rows are loaded, so the first filter pass reads their "all"
        // selections.
        BuildFilterCombos();
        SetItems(items);
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private async void ClearHistory_Click(object sender, RoutedEventArgs e)
    {
        var message = LocalizationHelper.GetString("Confirm_ClearHistoryFolder_Message");
        if (MessageBox.Show(message, LocalizationHelper.GetString("Confirm_Delete_Title"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        HistoryDeleteSummary summary = await _journalService.DeleteHistoryAsync(_folderId);
        // Bytes become mebibytes, so 5,242,880 released bytes show as 5.
        var releasedMb = summary.ReleasedBytes / 1024d / 1024d;
        MessageBox.Show(
            string.Format(LocalizationHelper.GetString("HistoryDelete_Result"), summary.DeletedJobs, summary.DeletedItems, releasedMb),
            LocalizationHelper.GetString("HistoryDelete_Title"),
            MessageBoxButton.OK,
            MessageBoxImage.Information);

        // Reloading after the delete makes the grid show only what the service still holds for
        // this folder.
        SetItems(await _journalService.GetRecentJobsAsync(200, _folderId));
    }

    private async void ExportHistory_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = $"cydetra.guardian-history-{DateTime.Now:yyyyMMdd-HHmmss}.csv",
            Filter = "CSV (*.csv)|*.csv|Alle Dateien (*.*)|*.*"
        };
        if (dialog.ShowDialog(this) != true)
            return;

        await _journalService.ExportHistoryCsvAsync(dialog.FileName, _folderId);
        MessageBox.Show(
            LocalizationHelper.GetString("HistoryExport_Result"),
            LocalizationHelper.GetString("HistoryExport_Title"),
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    private void Filter_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Setting SelectedIndex while the combos are built raises this event before the window has
        // loaded, and SetItems filters afterwards anyway.
        if (!IsLoaded) return;
        ApplyFilter();
    }

    private void BuildFilterCombos()
    {
        var all = TryFindResource("Filter_All") as string ?? "Alle";
        // The leading entry carries a null value, which ApplyFilter treats as no restriction; the
        // enum members follow, labelled by their ToString names.
        var statusOptions = new List<FilterOption<ExecutionStatus?>>
        {
            new(all, null)
        };
        statusOptions.AddRange(Enum.GetValues<ExecutionStatus>().Select(x => new FilterOption<ExecutionStatus?>(x.ToString(), x)));
        StatusFilterCombo.ItemsSource = statusOptions;
        StatusFilterCombo.SelectedIndex = 0;

        var triggerOptions = new List<FilterOption<TriggerSource?>>
        {
            new(all, null)
        };
        triggerOptions.AddRange(Enum.GetValues<TriggerSource>().Select(x => new FilterOption<TriggerSource?>(x.ToString(), x)));
        TriggerFilterCombo.ItemsSource = triggerOptions;
        TriggerFilterCombo.SelectedIndex = 0;
    }

    private void SetItems(IEnumerable<ExecutionJob> items)
    {
        // A null error message becomes an empty string, so the row always has text.
        _allItems = items.Select(x => new HistoryRowItem
        {
            StartedUtc = x.StartedUtc,
            Status = x.Status,
            TriggerSource = x.TriggerSource,
            AffectedItemCount = x.AffectedItemCount,
            DurationMs = x.DurationMs,
            ErrorMessage = x.ErrorMessage ?? string.Empty
        }).ToList();
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        // A missing selection or an unexpected item type yields null here, which leaves that
        // filter open.
        var selectedStatus = (StatusFilterCombo.SelectedItem as FilterOption<ExecutionStatus?>)?.Value;
        var selectedTrigger = (TriggerFilterCombo.SelectedItem as FilterOption<TriggerSource?>)?.Value;
        // With Status set to one enum value and trigger left at "all", only runs with that status
        // pass, from every trigger, newest first.
        HistoryGrid.ItemsSource = _allItems
            .Where(x => !selectedStatus.HasValue || x.Status == selectedStatus.Value)
            .Where(x => !selectedTrigger.HasValue || x.TriggerSource == selectedTrigger.Value)
            .OrderByDescending(x => x.StartedUtc)
            .ToList();
    }

    /// <summary>
    /// Holds only the job fields the grid shows, copied once in SetItems.
    /// </summary>
    private sealed class HistoryRowItem
    {
        public DateTimeOffset StartedUtc { get; init; }
        public ExecutionStatus Status { get; init; }
        public TriggerSource TriggerSource { get; init; }
        public int AffectedItemCount { get; init; }
        public long DurationMs { get; init; }
        public string ErrorMessage { get; init; } = string.Empty;
    }

    /// <summary>
    /// Pairs a combo label with its filter value; the combos display DisplayName.
    /// </summary>
    private sealed record FilterOption<T>(string DisplayName, T Value);
}
