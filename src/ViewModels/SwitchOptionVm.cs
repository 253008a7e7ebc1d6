/*
 * One radio option of a switch row. It copies the engine's state info with null texts turned into
 * "", holds a current flag set at construction and a selected flag the row updates, and has a
 * command that passes the option to the row's pick callback.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace J2534RamLogger.Avalonia.ViewModels
{
    /// <summary>
    /// One radio option of an advanced switch. Built from
    /// <see cref="CustomisationSwitchStateInfo"/>; whether it is the factory state comes from
    /// <c>IsFactory</c> there.
    /// </summary>
    public sealed partial class SwitchOptionVm : ObservableObject
    {
        /// <summary>
        /// Changing IsCurrent also refreshes Caption and HasCaption.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(Caption), nameof(HasCaption))]
        private bool _isCurrent;
        [ObservableProperty]
        private bool _isSelected;

        public string Id { get; }
        public string Label { get; }
        public string Help { get; }
        public string Warning { get; }
        public bool IsFactory { get; }
        public string WritesText { get; }
        public string ValuesLine => Label + ":  " + WritesText;

        public RelayCommand Command { get; }
        /// <summary>
        /// For example, an option that is both factory and current reads "factory · in file"; one
        /// that is neither gives "" and HasCaption false.
        /// </summary>
        public string Caption =>
            IsFactory && IsCurrent ? "factory · in file"
            : IsFactory            ? "factory"
            : IsCurrent            ? "in file"
            :                        "";
        public bool HasCaption => Caption.Length > 0;

        public SwitchOptionVm(CustomisationSwitchStateInfo info, bool isCurrent, Action<SwitchOptionVm> pick)
        {
            Id = info.Id;
            Label = info.Label;
            Help = info.Help ?? "";
            Warning = info.Warning ?? "";
            IsFactory = info.IsFactory;
            WritesText = info.WritesText ?? "";
            // The backing field is assigned directly, so no change notification fires during
            // construction.
            _isCurrent = isCurrent;
            Command = new RelayCommand(() => pick(this));
        }
    }
}
