/*
 * Base view model for one advanced customisation row, plus SwitchRowVm, a row that picks one
 * engine-defined state. The constructor fixes the help text, the risk badges and availability from
 * the parameter and its per-target state. After that, the row tracks the person's edit through
 * Touched and SelectedId and tells Owner about each edit. ApplyPreview takes the engine's preview
 * for the row and fills Error, WriteText, EffectText, NoteText and Warnings. AddToRequest copies
 * the choice into the request that gets flashed.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace J2534RamLogger.Avalonia.ViewModels
{
    /// <summary>
    /// Shared state of one advanced row: help, risk badges, availability in the file, and the
    /// preview lines the engine returns for the person's edit.
    /// </summary>
    public abstract partial class GenericRowVm : ObservableObject
    {
        public const string UnverifiedBadge = "NOT VERIFIED ON A CAR";
        public const string ElevatedBadge = "ELEVATED RISK";

        /// <summary>
        /// Notified of every edit through OnGenericEdited.
        /// </summary>
        protected readonly FlashCustomisationsViewModel Owner;
        protected bool Suppress;

        /// <summary>
        /// True once the person has made a choice; ApplyPreview clears all preview text while it is
        /// false.
        /// </summary>
        [ObservableProperty]
        private bool _touched;
        [ObservableProperty]
        private bool _showHelp;

        /// <summary>
        /// Returns false with an error when the row cannot contribute to the request; the switch
        /// row always returns true.
        /// </summary>
        internal abstract bool AddToRequest(CustomisationRequest request, out string? error);
        /// <summary>
        /// A row-level error; when ApplyPreview receives one, it is shown in place of the engine's
        /// preview.
        /// </summary>
        internal abstract string? LocalError();
        protected abstract string WriteLineFor(ParamPreview pp);
        protected abstract string EffectLineFor(ParamPreview pp);

        public CustomisationParam Param { get; }
        public ParamState State { get; }
        public string Id => Param.Id;
        public string Label => Param.Label;
        public string HelpShort { get; }
        public string HelpLong { get; }
        public bool HasHelpLong => HelpLong.Length > 0;
        public string RiskClass { get; }
        public string RiskText { get; }
        public bool HasRiskText { get; }
        public string RiskBadge { get; }
        public bool HasRiskBadge => RiskBadge.Length > 0;
        /// <summary>
        /// True when either a risk badge or the unverified badge is showing.
        /// </summary>
        public bool HasBadges => HasRiskBadge || ShowUnverified;
        public bool ShowUnverified { get; }
        public string UnverifiedText => UnverifiedBadge;
        /// <summary>
        /// The file note is hidden on unavailable rows because UnavailableText takes its place.
        /// </summary>
        public bool HasFileNote => FileNote.Length > 0 && !IsUnavailable;
        public bool IsUnavailable { get; }
        public string UnavailableText { get; }
        public bool IsEnabled => !IsUnavailable;
        public bool HasWarnings => Warnings.Count > 0;
        public bool HasError => Error.Length > 0;
        public bool HasWriteText => WriteText.Length > 0;
        public bool HasNoteText => NoteText.Length > 0;
        /// <summary>
        /// Set by subclass constructors from the file's current value.
        /// </summary>
        public string InFileText { get; protected set; } = "";
        public string FileNote { get; protected set; } = "";

        [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))]
        private string _error = "";
        [ObservableProperty, NotifyPropertyChangedFor(nameof(HasWriteText))]
        private string _writeText = "";
        [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNoteText))]
        private string _noteText = "";
        [ObservableProperty]
        private string _effectText = "";

        public ObservableCollection<string> Warnings { get; } = new();

        protected GenericRowVm(FlashCustomisationsViewModel owner, CustomisationParam param, ParamState state,
            string? helpShort, string? helpLong, string? riskClass, string? riskText, string? verification)
        {
            Owner = owner;
            Param = param;
            State = state;
            HelpShort = helpShort ?? "";
            HelpLong = helpLong ?? "";
            // A missing risk class counts as "normal". Risk text shows only for a non-normal class
            // that has text. The badge maps "high" to HIGH RISK and "elevated" to ELEVATED RISK;
            // any other value gets no badge.
            RiskClass = riskClass ?? "normal";
            RiskText = riskText ?? "";
            HasRiskText = RiskClass != "normal" && RiskText.Length > 0;
            RiskBadge = RiskClass == "high" ? "HIGH RISK" : RiskClass == "elevated" ? ElevatedBadge : "";
            // Any verification other than exactly "car-tested", null included, shows the
            // unverified badge.
            ShowUnverified = !string.Equals(verification, "car-tested", StringComparison.Ordinal);

            // Usable only when every target this row edits is present in the file.
            var available = state.TargetStates != null && state.TargetStates.Length != 0;
            // A null or empty target list counts as unavailable, and a single null or unavailable
            // target marks the whole row unavailable. For example, three targets with one
            // Available false give IsUnavailable true.
            if (state.TargetStates != null)
            {
                foreach (var t in state.TargetStates)
                    if (t is null || !t.Available) available = false;
            }
            IsUnavailable = !available;

            // The reason starts as the state's note and is replaced by the first unavailable
            // target's non-empty Reason.
            var reason = state.Note ?? "";
            if (state.TargetStates != null)
            {
                foreach (var t in state.TargetStates)
                {
                    if (t is not null && !t.Available && !string.IsNullOrEmpty(t.Reason))
                    {
                        reason = t.Reason;
                        break;
                    }
                }
            }
            // Falls back to a generic sentence when there is no reason, and stays empty while the
            // row is available.
            UnavailableText = IsUnavailable ? (reason.Length > 0 ? reason : "Not available in this file.") : "";
        }

        /// <summary>
        /// Hook run at the end of every ApplyPreview; resultShown is true only when the preview
        /// lines were filled.
        /// </summary>
        protected virtual void AfterPreview(ParamPreview? pp, bool resultShown)
        {
        }

        /// <summary>
        /// Precedence runs in order: an untouched row clears everything, then a local error, then a
        /// missing preview clears, then the preview's own error, and only then the write, effect
        /// and note lines are shown.
        /// </summary>
        internal void ApplyPreview(ParamPreview? pp, string? localError)
        {
            // Cleared first, so warnings from an earlier preview never linger into the new result.
            Warnings.Clear();
            var shown = false;
            if (!Touched)
            {
                Error = "";
                WriteText = "";
                NoteText = "";
                EffectText = "";
            }
            else if (localError != null)
            {
                Error = localError;
                WriteText = "";
                NoteText = "";
                EffectText = "";
            }
            else if (pp is null)
            {
                Error = "";
                WriteText = "";
                NoteText = "";
                EffectText = "";
            }
            else if (!string.IsNullOrEmpty(pp.Error))
            {
                Error = pp.Error;
                WriteText = "";
                NoteText = "";
                EffectText = "";
            }
            else
            {
                shown = true;
                Error = "";
                WriteText = WriteLineFor(pp);
                EffectText = EffectLineFor(pp);
                NoteText = pp.Note ?? "";
                if (pp.Warnings != null)
                {
                    foreach (var w in pp.Warnings) Warnings.Add(w);
                }
            }
            // Raised by hand because changes to the Warnings collection do not notify this
            // computed property.
            OnPropertyChanged(nameof(HasWarnings));
            AfterPreview(pp, shown);
        }

        /// <summary>
        /// Upper-cases only the first character with invariant rules, so "abc" becomes "Abc"; null
        /// or "" returns "".
        /// </summary>
        protected static string Cap(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return char.ToUpperInvariant(s[0]) + s.Substring(1);
        }
    }

    /// <summary>
    /// One advanced switch placed from the detected generic map. Every label, state and warning comes
    /// from <see cref="CustomisationSwitchInfo"/>.
    ///
    /// The byte count is never written anywhere by hand — the scoping line reads
    /// <c>param.Targets</c> and <c>SwitchInfo.Members</c>, which are the same data the engine edits.
    /// </summary>
    public sealed partial class SwitchRowVm : GenericRowVm
    {
        private readonly CustomisationSwitchInfo _info;

        public string CurrentText { get; }
        public string CurrentStateId { get; }
        public bool IsCustom { get; }
        /// <summary>What choosing an option actually changes — byte count, members, scope.</summary>
        public string ScopeText { get; }

        public ObservableCollection<SwitchOptionVm> Options { get; } = new();

        [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelected), nameof(SelectedHelp),
            nameof(HasSelectedHelp))]
        private string _selectedId = "";

        public bool HasSelected => SelectedId.Length > 0;
        public string SelectedHelp =>
            Options.FirstOrDefault(o => o.Id == SelectedId)?.Help ?? "";
        public bool HasSelectedHelp => SelectedHelp.Length > 0;

        public SwitchRowVm(FlashCustomisationsViewModel owner, CustomisationParam param, ParamState state)
            : base(owner, param, state, param.SwitchInfo.HelpShort, param.SwitchInfo.HelpLong,
                param.SwitchInfo.RiskClass, param.SwitchInfo.RiskText, param.SwitchInfo.Verification)
        {
            _info = param.SwitchInfo;
            // An unavailable row has no current state id, so no option gets marked as in the file.
            CurrentStateId = IsUnavailable ? "" : (state.SwitchStateId ?? "");
            IsCustom = !IsUnavailable && state.SwitchCustom;
            CurrentText = IsUnavailable ? "unavailable" : (state.Display ?? "");
            InFileText = "In file: " + CurrentText;
            FileNote = state.Note ?? "";

            // The options are the engine's states, in the engine's order.
            foreach (var s in _info.States)
            {
                // Each option calls Pick when clicked. An option is marked current only on an
                // ordinal id match with the file's state.
                Options.Add(new SwitchOptionVm(s,
                    !IsUnavailable && string.Equals(s.Id, CurrentStateId, StringComparison.Ordinal),
                    Pick));
            }

            // Bytes are summed over every target, and the checksum name joins the distinct block
            // names with "+". For example, targets of 1 and 2 bytes in one block give "Changes
            // only 3 bytes (…) and the … checksum".
            var bytes = 0;
            foreach (var t in param.Targets) bytes += t.ByteLength;
            var checksum = string.Join("+", System.Linq.Enumerable.Distinct(
                System.Linq.Enumerable.Select(param.Targets, t => t.BlockName)));
            ScopeText = "Changes only " + bytes + (bytes == 1 ? " byte" : " bytes")
                      + " (" + string.Join(", ", _info.MemberLabels) + ") and the " + checksum
                      + " checksum. Nothing else in the file is touched.";
        }

        /// <summary>
        /// Clicks are ignored on unavailable rows.
        /// </summary>
        private void Pick(SwitchOptionVm o)
        {
            if (IsUnavailable) return;
            Select(o.Id == SelectedId ? "" : o.Id);    // Choosing the selected state again clears the choice.
        }

        /// <summary>Select a state by id ("" resets to the file's own). Public so tests and the engine
        /// can drive the row exactly as a click would, including the request that gets flashed.</summary>
        public void Select(string stateId)
        {
            // An unknown id changes nothing, and Owner is not notified.
            if (stateId.Length > 0 && _info.IndexOfState(stateId) < 0) return;   // unknown state: no local write

            // The row state is updated first and Owner is notified last, so the owner sees a
            // consistent row. Resetting to "" sets Touched false, which makes the next
            // ApplyPreview clear the preview lines.
            SelectedId = stateId;
            foreach (var o in Options) o.IsSelected = o.Id == stateId;
            Touched = stateId.Length > 0;
            Owner.OnGenericEdited(this);
        }

        [RelayCommand]
        private void ResetToFile()
        {
            // Exposed to the view as the generated ResetToFileCommand.
            Select("");
        }

        /// <summary>
        /// The choice is added under the row's Id. An empty selection adds nothing, so the file's
        /// value stays.
        /// </summary>
        internal override bool AddToRequest(CustomisationRequest request, out string? error)
        {
            error = null;
            if (SelectedId.Length == 0) return true;        // untouched: no choice added
            request.Choose(Id, SelectedId);
            return true;
        }

        internal override string? LocalError() => null;

        protected override string WriteLineFor(ParamPreview pp)
        {
            // Prefers the selected option's label and falls back to the preview's NewDisplay. For
            // example, label "On" with WritesText "01" gives "Switch to On  ·  01".
            var opt = Options.FirstOrDefault(o => o.Id == SelectedId);
            return "Switch to " + (opt?.Label ?? pp.NewDisplay)
                 + (opt != null && opt.WritesText.Length > 0 ? "  ·  " + opt.WritesText : "");
        }

        /// <summary>
        /// Uses the engine's summary, or an empty line when there is none.
        /// </summary>
        protected override string EffectLineFor(ParamPreview pp) => pp.Summary ?? "";
    }
}
