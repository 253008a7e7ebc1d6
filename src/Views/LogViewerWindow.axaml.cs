/*
 * Hosts the log viewer and adds two window-wide inputs. Dropped files are passed to LogDrop
 * together with the host view model's selected tab. Bare Up or Down key presses are caught while
 * tunnelling and sent to whichever strip chart lies under the pointer.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using J2534RamLogger.Avalonia.ViewModels;
using System.Linq;

namespace J2534RamLogger.Avalonia.Views
{
    /// <summary>
    /// standalone log viewer window.
    /// hosts a LogViewerHostView.
    /// </summary>
    public partial class LogViewerWindow : Window
    {
        public LogViewerWindow()
        {
            InitializeComponent();
            // up/down arrow keys zoom the chart under the pointer (works anywhere in the window)
            AddHandler(KeyDownEvent, OnArrowZoom, RoutingStrategies.Tunnel);
            // drag a log, or a log folder, onto the window
            AddHandler(DragDrop.DragOverEvent, (s, e) => LogDrop.Over(e));
            // If DataContext is not a LogViewerHostViewModel, the drop gets a null tab.
            AddHandler(DragDrop.DropEvent, (s, e) =>
                LogDrop.Drop(e, (DataContext as LogViewerHostViewModel)?.SelectedTab));
        }

        /// <summary>
        /// keyboard zoom: the up and down arrow keys zoom the chart that is under the pointer.
        /// skipped while a text box or combo box has focus (cursor keys edit input).
        /// </summary>
        private void OnArrowZoom(object? sender, KeyEventArgs e)
        {
            // Keys with any modifier, or keys already handled, pass through untouched.
            if (e.Handled || e.KeyModifiers != KeyModifiers.None
                || (e.Key != Key.Up && e.Key != Key.Down)) return;
            var focused = FocusManager?.GetFocusedElement();
            if (focused is TextBox || focused is ComboBox) return; // let the cursor keys work in inputs
            // Takes the first visible chart in visual-tree order that the pointer is over; with
            // none, the key is left unhandled.
            StripChartControl? target = this.GetVisualDescendants().OfType<StripChartControl>()
                .FirstOrDefault(c => c.IsPointerOver && c.IsEffectivelyVisible);
            if (target == null) return;
            target.KeyZoom(e.Key == Key.Up);
            // Marking it handled stops the arrow from reaching the focused control.
            e.Handled = true;
        }
    }
}
