/*
 * Turns a customisation offer into editable groups of plain, switch and table rows, then after
 * every edit rebuilds a request from the touched rows and runs the core preview on it. The preview
 * result is pushed back into each row and into bindable state: file error, global warnings, the
 * rewrite banner, the block list, the status line and whether Apply is enabled. The constructor
 * builds the groups, anchors add-on notices, trims the footer and only then sets _built and runs
 * the first preview. Rows report edits through OnRowEdited and OnGenericEdited. Apply, AsSupplied,
 * Cancel and CancelIfOpen all end in Finish, which records the first outcome and raises Finished.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using J2534RamLogger.Core.Customisations;

namespace J2534RamLogger.Avalonia.ViewModels
{
    public sealed partial class FlashCustomisationsViewModel : ObservableObject
    {
        /// <summary>
        /// Source of the image, match, mode and file name; every preview runs against its Image and
        /// Match.
        /// </summary>
        private readonly FlashCustomisationsOffer _offer;
        /// <summary>
        /// Plain value rows from both plain and Advanced groups, in constructor order; BuildRequest
        /// and RefreshPreview both walk this list.
        /// </summary>
        private readonly List<ParamRowVm> _rows = new();
        /// <summary>
        /// Switch and table rows from both plain and generic Advanced groups; each adds itself to
        /// the request through AddToRequest.
        /// </summary>
        private readonly List<GenericRowVm> _generic = new();
        public ObservableCollection<ParamGroupVm> Groups { get; } = new ObservableCollection<ParamGroupVm>();
        /// <summary>
        /// “Advanced / related” groups, one per default group that has Advanced entries. Their rows are also
        /// in <see cref="Rows"/>, so edits here are included in the built request.
        /// </summary>
        public ObservableCollection<ParamGroupVm> AdvancedGroups { get; } = new ObservableCollection<ParamGroupVm>();
        /// <summary>
        /// A separate Advanced/higher-risk disclosure for the GENERIC editor's switches and table groups.
        /// Kept distinct from <see cref="AdvancedGroups"/>, which holds the offering's own Advanced entries.
        /// </summary>
        public ObservableCollection<ParamGroupVm> GenericAdvancedGroups { get; } = new ObservableCollection<ParamGroupVm>();
        /// <summary>
        /// Warnings with no single control to attach to (the match's and the preview's
        /// <see cref="CustomisationPreview.Warnings"/>), shown once in the footer area rather than repeated per row.
        /// </summary>
        public ObservableCollection<string> GlobalWarnings { get; } = new ObservableCollection<string>();
        public IReadOnlyList<ParamRowVm> Rows { get { return _rows; } }
        /// <summary>
        /// Returns null when no row has that id, or the first row if ids repeat.
        /// </summary>
        public ParamRowVm RowOf(string paramId) { return _rows.FirstOrDefault(r => r.Id == paramId); }

        /// <summary>The generic editor's rows — switches and tables.</summary>
        public IReadOnlyList<GenericRowVm> GenericRows { get { return _generic; } }
        /// <summary>
        /// Also null when the id is unknown; the typed lookups below then return null for a row of
        /// the other kind as well.
        /// </summary>
        public GenericRowVm GenericRowOf(string paramId) { return _generic.FirstOrDefault(r => r.Id == paramId); }

        /// <summary>The switch row for <paramref name="paramId"/>, if the offering includes that switch.</summary>
        public SwitchRowVm SwitchRowOf(string paramId) { return GenericRowOf(paramId) as SwitchRowVm; }
        /// <summary>The table (map) row for <paramref name="paramId"/>, if the offering includes that map.</summary>
        public MapRowVm MapRowOf(string paramId) { return GenericRowOf(paramId) as MapRowVm; }

        // ---- presentation model ----
        public FlashCustomisationsOffer Offer { get { return _offer; } }
        public CustomisationMatch Match { get { return _offer.Match; } }
        public FlashCustomisationsMode Mode { get { return _offer.Mode; } }
        public bool IsLocalFile { get { return _offer.Mode == FlashCustomisationsMode.LocalFile; } }
        public bool IsServedFile { get { return _offer.Mode == FlashCustomisationsMode.ServedFile; } }
        /// <summary>
        /// Button labels follow the mode, so a served file names the flash and warns that
        /// cancelling does not restore the credit.
        /// </summary>
        public string ApplyText { get { return IsServedFile ? "Flash customised" : "Apply"; } }
        public string CancelText { get { return IsServedFile ? "Cancel (credit already used)" : "Cancel"; } }

        public string Title { get; private set; }
        public string Subtitle { get; private set; }
        public string SummaryText { get; private set; }
        public string ModeNote { get; private set; }
        /// <summary>
        /// Safe on ModeNote because the constructor always assigns a string, empty for local files.
        /// </summary>
        public bool HasModeNote { get { return ModeNote.Length > 0; } }

        /// <summary>
        /// The offering's resolved add-on summary, shown once above the groups when a row with map sets
        /// is offered.
        /// </summary>
        public string AddonSummary { get; private set; }
        /// <summary>
        /// The constructor always sets AddonSummary, empty when no row has map sets or the match
        /// has no add-on.
        /// </summary>
        public bool HasAddonSummary { get { return AddonSummary.Length > 0; } }
        public string Notice { get; private set; }
        public string FooterText { get; private set; }
        public string CloneRiskText { get; private set; }
        public bool HasAdvanced { get { return AdvancedGroups.Count > 0; } }
        public string AdvancedTitle { get; private set; }
        /// <summary>
        /// Whether the "Advanced / higher-risk entries" disclosure shows at all — only when it has entries.
        /// </summary>
        public bool HasGenericAdvanced { get { return GenericAdvancedGroups.Count > 0; } }
        public string GenericAdvancedTitle { get { return "Advanced / higher-risk entries"; } }
        [ObservableProperty] private bool _advancedExpanded;
        /// <summary>Whether the generic editor's own Advanced/higher-risk disclosure is expanded.</summary>
        [ObservableProperty] private bool _genericAdvancedExpanded;
        /// <summary>Show the optional "also enable cells that are currently off (0)" checkbox — only when the
        /// offering has a table value.</summary>
        public bool ShowDisabledCellsOption { get; private set; }
        public string DisabledCellsLabel { get { return "Also switch on cells that are currently off (0)"; } }
        public string DisabledCellsHelp { get { return "Off = impulse stays disabled where the file has it disabled."; } }
        [ObservableProperty] private bool _enableDisabledCells;
        public bool HasGlobalWarnings { get { return GlobalWarnings.Count > 0; } }
        /// <summary>
        /// Set by RefreshPreview only when the preview is invalid and no row already shows an
        /// error.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(HasFileError))] private string _fileError = "";
        public bool HasFileError { get { return FileError.Length > 0; } }
        [ObservableProperty, NotifyPropertyChangedFor(nameof(HasAswBanner))] private string _aswBanner = "";
        public bool HasAswBanner { get { return AswBanner.Length > 0; } }
        [ObservableProperty] private string _blocksText = "";
        [ObservableProperty] private string _statusText = "";
        [ObservableProperty] private bool _canApply;
        /// <summary>Count of rows currently set away from the file value (a table counts once, not once
        /// per cell).</summary>
        public int TouchedCount { get { return _rows.Count(r => r.Touched) + _generic.Count(r => r.Touched); } }
        public CustomisationPreview LastPreview { get { return _preview; } }

        /// <summary>The chosen outcome, once the user has chosen (Apply / as-supplied / Cancel). It is also
        /// raised through <see cref="Finished"/>, so the caller needs no window reference.</summary>
        public FlashCustomisationsOutcome Result { get; private set; }
        /// <summary>
        /// Raised at most once, from Finish, with the same outcome stored in Result.
        /// </summary>
        public event Action<FlashCustomisationsOutcome> Finished;

        public FlashCustomisationsViewModel(FlashCustomisationsOffer offer)
        {
            if (offer == null) throw new ArgumentNullException("offer");
            _offer = offer;
            var match = offer.Match;
            var profile = match.Profile;
            Title = profile.Title;
            // With FileName "a.bin" this gives "a.bin  ·  label  ·  shape"; an empty file name
            // drops the first part and its separator.
            Subtitle = (offer.FileName.Length > 0 ? offer.FileName + "  ·  " : "")
                + profile.SoftwareLabel + "  ·  " + match.Shape;
            SummaryText = profile.Summary ?? "";
            ModeNote = IsServedFile
                ? "This file has already been retrieved (its credit is used). Customise it, flash it as supplied, or cancel."
                : "";
            Notice = profile.Notice ?? "";
            AdvancedTitle = profile.AdvancedTitle ?? "";
            CloneRiskText = FlashCustomisationsTexts.CloneRiskText(match);
            var offered = profile.Params;
            // Each group has an Advanced and a generic Advanced counterpart; a param marked Advanced lands
            // there rather than in the plain group.
            foreach (var name in profile.GroupNames)
            {
                // Three candidate groups per name; each is published only if it ends up with
                // items, so a name with no shown params adds nothing.
                var g = new ParamGroupVm(name);
                var adv = new ParamGroupVm(name);
                var genericAdv = new ParamGroupVm(name);
                foreach (var p in offered)
                {
                    if (p.Group != name) continue;
                    // Params the match has no state for are not shown at all.
                    var state = match.StateOf(p.Id);
                    if (state == null) continue;
                    if (p.IsGeneric)
                    {
                        // The generic editor's rows: a switch or a table (map); anything else is not shown.
                        GenericRowVm generic;
                        // A param with both switch info and a map becomes a switch row; one with
                        // neither is skipped.
                        if (p.SwitchInfo != null) generic = new SwitchRowVm(this, p, state);
                        else if (p.Map != null) generic = new MapRowVm(this, p, state);
                        else generic = null;
                        if (generic == null) continue;
                        _generic.Add(generic);
                        (p.Advanced ? genericAdv : g).Items.Add(generic);
                    }
                    else
                    {
                        var row = new ParamRowVm(this, p, state);
                        _rows.Add(row);
                        (p.Advanced ? adv : g).Rows.Add(row);
                        (p.Advanced ? adv : g).Items.Add(row);
                    }
                }
                if (g.Items.Count > 0) Groups.Add(g);
                if (adv.Items.Count > 0) AdvancedGroups.Add(adv);
                if (genericAdv.Items.Count > 0) GenericAdvancedGroups.Add(genericAdv);
            }
            // The offering's add-on notices are anchored once under the first group with map sets and are
            // then kept out of the global warnings.
            var mapSetGroup = Groups.FirstOrDefault(g => g.Rows.Any(r => r.HasMapSets));
            if (mapSetGroup != null)
            {
                // A null warning list is treated as empty.
                foreach (var w in match.Warnings ?? new List<string>())
                    if (FlashCustomisationsTexts.IsAddonNotice(w, match.Addon))
                    {
                        mapSetGroup.Notices.Add(w);
                        // Recorded so that RefreshPreview keeps the notice out of GlobalWarnings
                        // on every pass.
                        _noticeAnchored.Add(w);
                    }
            }
            // Strip each non-advanced switch's own risk wording (RiskText) from the footer once, here, since
            // the row already shows it next to its control. Only an exact match is removed.
            var footer = Notice;
            foreach (var row in _generic)
            {
                if (!row.HasRiskText || row.Param.Advanced) continue;
                // The leading space is part of the match: with Notice "A. B." and RiskText "B."
                // the text " B." is removed, leaving "A.". Only the first occurrence goes, and
                // Advanced switches keep their wording in the footer.
                var strip = " " + row.RiskText;
                var at = footer.IndexOf(strip, StringComparison.Ordinal);
                if (at >= 0) footer = footer.Remove(at, strip.Length);
            }
            // Trims whitespace left at the end after removals.
            FooterText = footer.TrimEnd();
            // Based on every offered param of table kind, including ones the match has no state
            // for.
            ShowDisabledCellsOption = offered.Any(p => p.Kind == CustomisationValueKind.Table);
            // The add-on summary shows only when some row has map sets.
            bool hasTableGroup = _rows.Any(r => r.HasMapSets);
            AddonSummary =
                hasTableGroup && match.Addon != null
                    ? (match.Addon.Summary ?? "")
                    : "";
            // Until this flag is set, the edit callbacks and the checkbox handler do nothing, so
            // the first preview sees complete row lists.
            _built = true;
            RefreshPreview();
        }

        internal void OnRowEdited(ParamRowVm row)
        {
            // Every edit reruns the full preview over all rows; the edited row is not treated
            // specially.
            if (_built) RefreshPreview();
        }

        internal void OnGenericEdited(GenericRowVm row)
        {
            if (_built) RefreshPreview();
        }

        // ---- request assembly & preview ----

        /// <summary>The request the current controls encode.</summary>
        public CustomisationRequest BuildRequest()
        {
            bool localInvalid;
            // The invalid flag is dropped here; callers get only the request.
            return BuildRequest(out localInvalid);
        }

        private CustomisationRequest BuildRequest(out bool localInvalid)
        {
            // Untouched rows contribute nothing, so a request with no touched rows is empty.
            localInvalid = false;
            var r = new CustomisationRequest();
            bool valueCellChoice = false;
            foreach (var row in _rows)
            {
                if (!row.Touched) continue;
                double d;
                string err;
                // An unparseable row is skipped but flagged, so the preview still runs on the
                // remaining valid values.
                if (!row.TryGetValue(out d, out err)) { localInvalid = true; continue; }
                // Shift rows send a relative change and the others an absolute value, under the
                // same row id.
                if (row.IsShift) r.Shift(row.Id, d); else r.Set(row.Id, d);
                // Multi-map selection: with a default selection nothing is added; with a non-default
                // selection the checked set is stated explicitly.
                if (row.HasMapSets && !row.SelectionIsDefault) r.Select(row.Id, row.CheckedTargetIds());
                // Only a touched, valid plain table row counts here; generic table rows do not.
                if (row.Param.Kind == CustomisationValueKind.Table) valueCellChoice = true;
            }
            foreach (var row in _generic)
            {
                if (!row.Touched) continue;
                string err;
                // A generic row that fails to add itself flags the request invalid but does not
                // stop the loop.
                if (!row.AddToRequest(r, out err)) localInvalid = true;
            }
            // Disabled cells are only enabled when a table value is set.
            r.EnableDisabledCells = EnableDisabledCells && valueCellChoice;
            return r;
        }

        public void RefreshPreview()
        {
            bool localInvalid;
            var request = BuildRequest(out localInvalid);
            // The preview receives a clone of the request built here.
            var preview = FlashCustomisations.Preview(_offer.Image, _offer.Match, request.Clone());
            _preview = preview;

            bool anyRowError = false;
            foreach (var row in _rows)
            {
                string localErr = null;
                if (row.Touched)
                {
                    double d; string err;
                    // Repeats the parse only to get the message, with a default when the row gives
                    // none.
                    if (!row.TryGetValue(out d, out err)) localErr = err ?? "Not a valid value.";
                }
                // The row combines the core preview with its own parse error and sets HasError,
                // which is read next.
                row.ApplyPreview(preview.PreviewOf(row.Id), localErr);
                if (row.HasError) anyRowError = true;
            }
            foreach (var row in _generic)
            {
                row.ApplyPreview(preview.PreviewOf(row.Id), row.LocalError());
                if (row.HasError) anyRowError = true;
            }
            // If a row already shows an error, the file-level error stays empty so the same
            // problem is not reported twice.
            FileError = (!preview.Valid && !anyRowError && !string.IsNullOrEmpty(preview.Error)) ? preview.Error : "";
            // Rebuilt on each pass: match warnings first, then preview warnings that are neither
            // already listed nor anchored under a group.
            GlobalWarnings.Clear();
            if (_offer.Match.Warnings != null)
                foreach (var w in _offer.Match.Warnings)
                    if (!_noticeAnchored.Contains(w))
                        GlobalWarnings.Add(w);
            if (preview.Warnings != null)
                foreach (var w in preview.Warnings)
                    if (!GlobalWarnings.Contains(w) && !_noticeAnchored.Contains(w))
                        GlobalWarnings.Add(w);
            // HasGlobalWarnings is computed from the collection, so it is notified by hand after
            // the rebuild.
            OnPropertyChanged(nameof(HasGlobalWarnings));
            if (preview.RequiresAswWrite)
            {
                // Core's notice text is used when present; otherwise a fallback names the blocks.
                var core = string.IsNullOrEmpty(preview.AswWriteNotice)
                    ? "ASW1, ASW2, ASW3 and CAL are rewritten from this file; the ECU must be unlocked."
                    : preview.AswWriteNotice;
                // The core notice, or the fallback when it is empty, always gets the CAL-only
                // caution appended.
                AswBanner = core + " Flashing CAL only will NOT carry this change.";
            }
            else AswBanner = "";
            // For blocks ["CAL", "ASW1"] this gives "Blocks rewritten: CAL + ASW1"; a null or
            // empty list gives "".
            BlocksText = preview.BlocksTouched != null && preview.BlocksTouched.Length > 0
                ? "Blocks rewritten: " + string.Join(" + ", preview.BlocksTouched) : "";

            int touched = TouchedCount;
            // Apply needs the core to allow it, no local or row errors, no file error and at least
            // one touched row.
            CanApply = preview.CanApply && !localInvalid && !anyRowError && FileError.Length == 0 && touched > 0;
            // Checked in priority order. For example, 2 touched rows, 37 changed cells and blocks
            // CAL and ASW1 give "2 values set  ·  37 cells change  ·  writes CAL + ASW1".
            if (FileError.Length > 0) StatusText = FileError;
            else if (localInvalid || anyRowError) StatusText = "Fix the highlighted value(s) to continue.";
            else if (touched == 0) StatusText = "Change at least one value to continue.";
            else StatusText = touched + (touched == 1 ? " value" : " values") + " set  ·  "
                + preview.TotalCellsChanged + " cells change"
                + (BlocksText.Length > 0 ? "  ·  " + BlocksText.Replace("Blocks rewritten: ", "writes ") : "");
            OnPropertyChanged(nameof(TouchedCount));
            // Also called from OnCanApplyChanged; calling it here keeps the button in step even
            // when CanApply did not change.
            ApplyCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// Ticking the disabled-cells box changes the request, so the preview reruns, but not
        /// during construction.
        /// </summary>
        partial void OnEnableDisabledCellsChanged(bool value) { if (_built) RefreshPreview(); }
        /// <summary>
        /// Re-queries the command's CanExecute whenever CanApply flips, so the button enables and
        /// disables with it.
        /// </summary>
        partial void OnCanApplyChanged(bool value) { ApplyCommand.NotifyCanExecuteChanged(); }

        [RelayCommand(CanExecute = nameof(CanApply))]
        private void Apply()
        {
            // Rechecks against the current controls, so a stale CanApply cannot finish with values
            // that no longer pass.
            RefreshPreview();
            if (!CanApply) return;
            // The outcome carries a clone of a freshly rebuilt request.
            Finish(new FlashCustomisationsOutcome(FlashCustomisationsChoice.Apply, BuildRequest().Clone()));
        }

        [RelayCommand]
        private void AsSupplied()
        {
            // Flashing as supplied is offered only for a served file; in local mode this does
            // nothing.
            if (!IsServedFile) return;
            Finish(FlashCustomisationsOutcome.AsSupplied);
        }

        [RelayCommand]
        private void Cancel()
        {
            // Cancel always finishes, but only the first outcome reaches Result and Finished.
            Finish(FlashCustomisationsOutcome.Cancelled);
        }

        /// <summary>
        /// Completes an open prompt with <see cref="FlashCustomisationsOutcome.Cancelled"/> — used when the
        /// hosting window is torn down without a choice (host shutdown). Idempotent via <see cref="Finish"/>.
        /// </summary>
        public void CancelIfOpen()
        {
            // Does nothing if a choice has already been made, because Finish ignores later calls.
            Finish(FlashCustomisationsOutcome.Cancelled);
        }

        /// <summary>Exactly-once: the host's close handling and a normal choice may both race here.</summary>
        private void Finish(FlashCustomisationsOutcome o)
        {
            // The first call wins; later outcomes are ignored and Finished is not raised again.
            if (Result != null) return;
            Result = o;
            // The handler is copied so that an unsubscribe between the null check and the call
            // cannot cause a null invocation.
            var h = Finished;
            if (h != null) h(o);
        }

        // ---- internals ----
        private CustomisationPreview _preview;
        /// <summary>
        /// False until the constructor has built every row; it gates all edit-triggered previews.
        /// </summary>
        private bool _built;
        /// <summary>
        /// Add-on notices shown under a group, compared ordinally, and filtered out of
        /// GlobalWarnings on each refresh.
        /// </summary>
        private readonly HashSet<string> _noticeAnchored = new HashSet<string>(StringComparer.Ordinal);
    }
}
