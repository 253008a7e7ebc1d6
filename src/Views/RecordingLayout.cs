/*
 * Collapses the grid's third row, which holds a pane and its splitter, while the DataContext
 * reports recording, and restores the row's earlier height and minimum afterwards. Wire keeps the
 * saved sizes and the current view model in its closure. It moves the PropertyChanged handler
 * whenever the DataContext changes, and reruns Rewire then and on every IsRecording notification.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace J2534RamLogger.Avalonia.Views;

public static class RecordingLayout
{
    public static void Wire(Control view, Grid root, Control splitter, Control pane, Func<object?, bool> isRecording)
    {
        // These are fallbacks for a restore that runs before any snapshot, for example when the
        // pane starts hidden.
        GridLength saved = new GridLength(150);
        double savedMin = 60;
        System.ComponentModel.INotifyPropertyChanged? current = null;
        view.DataContextChanged += (_, _) => {
            // Move the PropertyChanged subscription to the new DataContext.
            if (current is not null) current.PropertyChanged -= vm_PropertyChanged;
            current = view.DataContext as System.ComponentModel.INotifyPropertyChanged;
            if (current is not null) current.PropertyChanged += vm_PropertyChanged;
            Rewire();
        };
        void vm_PropertyChanged(object? _, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "IsRecording") return;
            // Apply the layout change on the UI thread.
            global::Avalonia.Threading.Dispatcher.UIThread.Post(Rewire);
        }

        void Rewire()
        {
            bool rec = isRecording(view.DataContext);
            var row = root.RowDefinitions[2];
            // Checking pane.IsVisible stops a repeated recording notification from overwriting the
            // snapshot with the collapsed zero height.
            if (rec && pane.IsVisible)
            {
                // Snapshot the real height/min and collapse both.
                saved = row.Height;
                savedMin = row.MinHeight;
                row.MinHeight = 0;
                row.Height = new GridLength(0);
            }
            else if (!rec && !pane.IsVisible)
            {
                row.MinHeight = savedMin;
                row.Height = saved;
            }
            // Visibility is set last, so the checks above see the state left by the previous pass.
            splitter.IsVisible = pane.IsVisible = !rec;
        }
    }
}
