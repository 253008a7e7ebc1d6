/*
 * One map-operation picker entry: it holds its operation, label and tip, an IsActive flag for
 * highlighting, and a command that hands the entry to the picker's callback.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace J2534RamLogger.Avalonia.ViewModels
{
    /// <summary>One entry of the map-operation picker.</summary>
    public sealed partial class MapOpVm : ObservableObject
    {
        public CustomisationOperation Op { get; }
        public string Label { get; }
        public string Tip { get; }

        [ObservableProperty]
        private bool _isActive;

        public MapOpVm(CustomisationOperation op, string label, string tip, Action<MapOpVm> pick)
        {
            Op = op;
            Label = label;
            Tip = tip;
            // The command captures this entry, so the callback knows which one was clicked.
            Command = new RelayCommand(() => pick(this));
        }

        public RelayCommand Command { get; }
    }

}
