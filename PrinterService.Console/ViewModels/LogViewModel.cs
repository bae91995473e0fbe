/*
 * Shows the log entries held by a shared LogCollectionService, narrowed to the level chosen in the
 * UI. Any change to the service's collection or to SelectedLogLevel runs ApplyFilter, which
 * empties FilteredLogs and refills it from the service's Logs, so the visible list is rebuilt in
 * full each time. Collection-change events are passed to the WPF dispatcher before filtering.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrinterService.Console.Models;
using PrinterService.Console.Services;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace PrinterService.Console.ViewModels
{
    public partial class LogViewModel : ObservableObject
    {
        private readonly LogCollectionService _logCollectionService;

        [ObservableProperty]
        private ObservableCollection<LogEntry> _filteredLogs = new();

        [ObservableProperty]
        private string _selectedLogLevel = "All";

        public List<string> LogLevels { get; } = new() { "All", "Information", "Warning", "Error", "Debug" };

        [ObservableProperty]
        private bool _autoScroll = true;

        public LogViewModel(LogCollectionService logCollectionService)
        {
            _logCollectionService = logCollectionService;

            // Log collection değiştiğinde filter'a uygun olanları al
            _logCollectionService.CollectionChanged += (s, e) =>
            {
                // Invoke runs the rebuild on the UI thread and blocks the raising thread until it
                // finishes, because WPF requires a bound ObservableCollection to be changed on its
                // dispatcher thread.
                Application.Current.Dispatcher.Invoke(() => ApplyFilter());
            };

            // Initial filter uygula
            ApplyFilter();
        }

        [RelayCommand]
        private void ClearLogs()
        {
            _logCollectionService.Clear();
            FilteredLogs.Clear();
        }

        private void ApplyFilter()
        {
            FilteredLogs.Clear();

            // "All" takes every entry unfiltered; any other value matches Level without regard to
            // case, so an entry with level "warning" appears under "Warning".
            var logsToShow = SelectedLogLevel == "All"
                ? _logCollectionService.Logs
                : _logCollectionService.Logs.Where(log => log.Level.Equals(SelectedLogLevel, System.StringComparison.OrdinalIgnoreCase));

            foreach (var log in logsToShow)
            {
                FilteredLogs.Add(log);
            }
        }

        partial void OnSelectedLogLevelChanged(string value)
        {
            ApplyFilter();
        }
    }
}
