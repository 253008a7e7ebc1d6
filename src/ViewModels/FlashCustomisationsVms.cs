/*
 * View models for two kinds of buttons: canned-value chips that call back with themselves, and
 * map-set target rows. Each row's checked state starts from its target state and reports every
 * later toggle through a callback. All display properties are computed from Target and State each
 * time they are read.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace J2534RamLogger.Avalonia.ViewModels
{
    /// <summary>One canned-value chip on the Advanced drawer's gauge view.</summary>
    public sealed partial class PresetChip : ObservableObject
    {
        /// <summary>Button text (for example "Set 9.5 V").</summary>
        public string Label { get; }
        /// <summary>Gauge units to commit when the chip is pressed.</summary>
        public double Value { get; }
        /// <summary>True for the chips that restore shipped values.</summary>
        public bool IsReset { get; }
        public CommunityToolkit.Mvvm.Input.RelayCommand Command { get; }

        /// <summary>Create a chip that runs <paramref name="onPick"/> with itself when pressed.</summary>
        public PresetChip(string label, double value, bool isReset, Action<PresetChip> onPick)
        {
            Label = label;
            Value = value;
            IsReset = isReset;
            // The command passes the chip itself, so one handler can serve every chip and read its
            // Value and IsReset. The chip never sets IsActive itself.
            Command = new CommunityToolkit.Mvvm.Input.RelayCommand(delegate { onPick(this); });
        }

        /// <summary>True while this chip is the active one.</summary>
        [ObservableProperty] private bool _isActive;
    }

    /// <summary>
    /// One map-set target row. <see cref="IsChecked"/> is the live selection; it
    /// starts checked when the target is available and selected by default.
    /// </summary>
    public sealed partial class MapSetVm : ObservableObject
    {
        public CustomisationTarget Target { get; }
        public TargetState State { get; }
        public string Id => Target.Id;
        /// <summary>
        /// A negative MapSet means there is no set number, so the title falls back to the Id;
        /// MapSet 2 gives "Set 2".
        /// </summary>
        public string Title => Target.MapSet >= 0 ? "Set " + Target.MapSet.ToString() : Target.Id;
        public bool Available => State.Available;
        public bool Live => State.Live;
        /// <summary>True when the target is available but not live on this file.</summary>
        public bool NotLive => State.Available && !State.Live;
        /// <summary>True for map set 0.</summary>
        public bool IsSetZero => Target.MapSet == 0;
        /// <summary>Caption of the not-live chip; louder for set 0.</summary>
        public string NotLiveText => IsSetZero ? "NOT LIVE ON THIS FILE" : "not live";
        /// <summary>True when set 0 is not live - the case shown as a warning.</summary>
        public bool NotLiveWarn => NotLive && IsSetZero;
        /// <summary>
        /// Rows that are not live and not set 0 are shown dimmed rather than as a warning, so
        /// NotLiveWarn and NotLiveDim are never both true.
        /// </summary>
        public bool NotLiveDim => NotLive && !IsSetZero;
        /// <summary>
        /// A reason is only shown for unavailable targets; available ones give "".
        /// </summary>
        public string Reason => State.Available ? "" : State.Reason ?? "";
        public bool DefaultSelected => State.DefaultSelected;
        /// <summary>
        /// An available target that is not live reads as its label followed by " - not live on this
        /// file".
        /// </summary>
        public string Tooltip => Target.Label + (State.Available
            ? (State.Live ? " - live on this file" : " - not live on this file")
            : " - unavailable: " + Reason);

        private readonly Action _changed;

        /// <summary>
        /// The generated IsChecked property raises change notification and then calls
        /// OnIsCheckedChanged.
        /// </summary>
        [ObservableProperty] private bool _isChecked;

        /// <summary>Create a row for <paramref name="target"/>; <paramref name="changed"/> runs after each toggle.</summary>
        public MapSetVm(CustomisationTarget target, TargetState state, Action changed)
        {
            this.Target = target;
            this.State = state;
            this._changed = changed;
            // Writing the backing field directly means the starting value does not run _changed.
            // An unavailable target starts unchecked even when it is selected by default.
            this._isChecked = state.Available && state.DefaultSelected;
        }

        /// <summary>
        /// The generated setter calls this only when the value actually changes, so setting the
        /// same value again does not run the callback.
        /// </summary>
        partial void OnIsCheckedChanged(bool value) { _changed(); }
    }
}
