/*
 * Keeps the open log viewer tabs and the selected one: the constructor opens a first tab, NewTab
 * appends and selects, and CloseTab removes a tab and then repairs the selection.
 */
using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace J2534RamLogger.Avalonia.ViewModels
{
    /// <summary>
    /// Hosts all live log viewer sessions as tabs. Exactly one tab is ever selected.
    /// </summary>
    public sealed partial class LogViewerHostViewModel : ViewModelBase
    {
        public ObservableCollection<LogViewerViewModel> Tabs { get; } = new();

        [ObservableProperty]
        private LogViewerViewModel? _selectedTab;

        public LogViewerHostViewModel()
        {
            NewTab();
        }

        [RelayCommand]
        private void NewTab()
        {
            LogViewerViewModel tab = new();
            Tabs.Add(tab);
            SelectedTab = tab;
        }

        [RelayCommand]
        private void CloseTab(LogViewerViewModel? tab)
        {
            if (tab == null)
                return;

            int index = Tabs.IndexOf(tab);
            // A tab not held by this host is ignored.
            if (index < 0)
                return;

            Tabs.RemoveAt(index);

            // Always keep at least one tab open; closing the last one is equivalent
            // to starting a fresh session instead of leaving the page empty.
            if (Tabs.Count == 0)
            {
                NewTab();
                return;
            }

            // The right-hand neighbour has shifted into index, so it is picked; if the last tab
            // was closed, Math.Min clamps to the new end, e.g. closing index 2 of 3 picks index 1.
            if (ReferenceEquals(SelectedTab, tab))
                SelectedTab = Tabs[Math.Min(index, Tabs.Count - 1)];
        }
    }
}
