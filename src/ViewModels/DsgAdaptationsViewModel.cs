/*
 * Lists every known adaptation reset routine as a row and runs the selected one on a worker thread
 * through the connection service's client. The run wrapper marks the page busy and, on 11-bit
 * physical CAN, re-aims Tx/Rx at 0x7E1/0x7E9 when they differ. It connects with the last-used
 * settings if needed. In its finally block it closes only a connection it opened, restores the
 * saved addressing and clears busy. Progress and results go to the shared application log through
 * Post.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using J2534RamLogger.Core.Managers;
using J2534RamLogger.Avalonia.Services;

namespace J2534RamLogger.Avalonia.ViewModels
{
    /// <summary>One list entry — a resettable adaptation routine.</summary>
    public sealed class DsgAdaptationRow
    {
        public DsgAdaptationReset.Rid Rid { get; }          // 2-byte RID
        public string Name { get; }                          // display name
        public string RidText { get; }
        public DsgAdaptationRow(DsgAdaptationReset.Rid rid)
        {
            Rid = rid; Name = DsgAdaptationReset.Name(rid);
            // Casting to ushort and formatting with X4 always gives four uppercase hex digits,
            // e.g. 513 shows as "0x0201".
            RidText = "0x" + ((ushort)rid).ToString("X4");
        }
    }

    /// <summary>
    /// Clear DCT adaptations — runs the selected reset routine against the gearbox,
    /// connecting first if needed.
    /// </summary>
    public sealed partial class DsgAdaptationsViewModel : ViewModelBase
    {
        public ObservableCollection<DsgAdaptationRow> Rows { get; } = new();
        /// <summary>
        /// This is the shared AppLogService collection, so every line posted during a reset appears
        /// wherever that log is shown.
        /// </summary>
        public ObservableCollection<Services.LogEntry> Log   => AppLogService.Instance.Log;

        /// <summary>
        /// Changing IsBusy or SelectedRow re-evaluates CanRun, so the run command is disabled
        /// during a run and while nothing is selected.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(RunCommand))]
        private bool _isBusy;
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(RunCommand))]
        private DsgAdaptationRow? _selectedRow;

        public DsgAdaptationsViewModel()
        {
            foreach (var rid in DsgAdaptationReset.AllKnown) Rows.Add(new DsgAdaptationRow(rid));
            // With no known routines SelectedRow stays null and the run command stays disabled.
            SelectedRow = Rows.Count > 0 ? Rows[0] : null;
        }

        /// <summary>
        /// Running needs an idle page, a selected row and a connection service that reports UDS
        /// support.
        /// </summary>
        private bool CanRun => !IsBusy && SelectedRow != null && ConnectionService.Instance.SupportsUds;

        [RelayCommand(CanExecute = nameof(CanRun))]
        private async Task Run()
        {
            // Capture the selected row on the UI thread before going off-thread.
            var row = SelectedRow;
            // Returning here skips the wrapper, so IsBusy is never set.
            if (row == null) return;
            await RunWithAutoConnect(client =>
            {
                // This lambda runs inside Task.Run, so output goes through Post. Messages at level
                // 3 or above get a "!! " prefix.
                bool ok = DsgAdaptationReset.Run(client, row.Rid, (m, lvl) => ViewModelBase.Post(lvl >= 3 ? "!! " + m : m), -1);
                ViewModelBase.Post(ok
                    ? "✓ " + row.Name + " — done."
                    : "✗ " + row.Name + " — failed, see log above.");
            });
        }

        /// <summary>
        /// Auto-connect wrapper: if disconnected, connect with the top-bar's last-used
        /// settings, run, then disconnect only what it opened.
        /// </summary>
        private async Task RunWithAutoConnect(System.Action<LogPatchClient> action)
        {
            // Set first so the command stays disabled for the whole sequence. The finally block
            // clears it on every path, early returns included.
            IsBusy = true;
            bool openedHere = false;

            // Resets target the gearbox (Tx 0x7E1 / Rx 0x7E9) on 11-bit CAN. If the
            // configured addressing differs, re-aim it for this action and restore it
            // afterwards; skipped for DoIP/ENET/KWP/BMW D-CAN and 29-bit addressing.
            var cs = ConnectionService.Instance;
            // Saved before any change so the finally block can put them back.
            uint savedTx = cs.Tx, savedRx = cs.Rx;
            bool aimed = false;
            try
            {
                // DoIP, ENET, KWP, BMW D-CAN and 29-bit setups keep their configured addressing.
                bool physicalCan = !(cs.UseDoIp || cs.UseEnet || cs.UseKwp || cs.UseBmwDCan) && !cs.Is29Bit;
                // A difference in either ID is enough to trigger re-aiming.
                bool notNative = cs.Tx != 0x7E1 || cs.Rx != 0x7E9;
                if (physicalCan && notNative)
                {
                    if (cs.IsConnected)
                    {
                        ViewModelBase.Post("Connected to Tx 0x" + cs.Tx.ToString("X") + " / Rx 0x" + cs.Rx.ToString("X") + " (not the gearbox) -- reconnecting on the gearbox, Tx 0x7E1 / Rx 0x7E9, for this reset.");
                        // The open link uses the other IDs, so it is closed. A disconnect error is
                        // posted and the reset carries on. A connection that was open before is
                        // not reopened afterwards.
                        try { cs.Disconnect(); } catch (System.Exception de) { ViewModelBase.Post($"Disconnect error: {de.Message}"); }
                    }
                    else
                    {
                        ViewModelBase.Post("Aiming this reset at the gearbox: Tx 0x7E1 / Rx 0x7E9.");
                    }
                    cs.Tx = 0x7E1; cs.Rx = 0x7E9;
                    // Set only after the IDs change, so the finally block restores them only when
                    // they were modified.
                    aimed = true;
                }

                // Also reached right after the disconnect above, so the reset then needs a fresh
                // connection.
                if (!cs.IsConnected)
                {
                    if (!ConnectionService.Instance.CanConnectWithLastSettings)
                    {
                        ViewModelBase.Post("No connection configured -- set a device in the connection bar at the top of the window.");
                        return;
                    }
                    ViewModelBase.Post("Connecting…");
                    try
                    {
                        // Connecting runs off the UI thread. openedHere is set only on success, so
                        // a failed connect is never disconnected in the finally block.
                        await Task.Run(() => ConnectionService.Instance.ConnectWithLastSettings(null));
                        openedHere = true;
                    }
                    catch (System.Exception ex)
                    {
                        ViewModelBase.Post($"Connect failed: {ex.Message}");
                        return;
                    }
                }

                // A null client ends the run here, but the finally block still restores addressing
                // and clears busy.
                var client = ConnectionService.Instance.Client;
                if (client == null) { ViewModelBase.Post("Not connected."); return; }

                try
                {
                    // Action exceptions are caught and posted, so cleanup still runs and the
                    // command task does not fault.
                    await Task.Run(() => action(client));
                }
                catch (System.Exception ex)
                {
                    ViewModelBase.Post($"Action failed: {ex.Message}");
                }
            }
            finally
            {
                // A connection that was already open on the gearbox addresses is left open.
                if (openedHere)
                {
                    try { ConnectionService.Instance.Disconnect(); ViewModelBase.Post("Disconnected."); }
                    catch (System.Exception dx) { ViewModelBase.Post($"Disconnect error: {dx.Message}"); }
                }
                // Put the bus addressing back the way it was.
                if (aimed)
                {
                    // Only the stored values are restored. No reconnect happens on the original
                    // addresses.
                    cs.Tx = savedTx; cs.Rx = savedRx;
                }
                IsBusy = false;
            }
        }
    }
}
