/*
 * Code-behind for the calculated-channel panel. ShowAsync builds the view with a new
 * CalcChannelsViewModel over the host and a pending task, presents it through OverlaySheet, and
 * awaits that task until Close completes it. The list, function and button handlers splice channel
 * references or function text into FormulaBox at the caret, and the two-way binding carries the
 * result to the view model's Formula. Example, edit and delete picks are passed straight on to the
 * view model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using J2534RamLogger.Avalonia.ViewModels;
using System;
using System.Threading.Tasks;

namespace J2534RamLogger.Avalonia.Views;

public partial class CalcChannelsView : UserControl
{
    /// <summary>
    /// Assigned only in ShowAsync's initializer. A view built through the public constructor leaves
    /// it null, so OnCloseClick uses ?. here. TrySetResult makes repeated Close clicks harmless.
    /// </summary>
    private TaskCompletionSource<bool> _result = null!;

    /// <summary>The Close button dismisses the sheet.</summary>
    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        _result?.TrySetResult(true);
    }

    /// <summary>
    /// Insert text at the formula editor's caret, replacing any selection, then hand focus back to
    /// the editor so the user can keep typing.
    /// </summary>
    private void InsertAtCaret(string text)
    {
        TextBox box = FormulaBox;
        string formula = box.Text ?? "";
        // Selection ends can be in either order and can lie past the text, so they are sorted and
        // clamped. For example, a selection of 3..1 in "abcd" gives start 1 and end 3.
        int start = Math.Clamp(Math.Min(box.SelectionStart, box.SelectionEnd), 0, formula.Length);
        int end = Math.Clamp(Math.Max(box.SelectionStart, box.SelectionEnd), 0, formula.Length);
        if (start == end)
        {
            // No selection; CaretIndex is the insertion point.
            start = end = Math.Clamp(box.CaretIndex, 0, formula.Length);
        }

        // For "abcd" with start 1, end 3 and text "X", this gives "aXd" and puts the caret at 2.
        box.Text = formula.Substring(0, start) + text + formula.Substring(end);
        box.CaretIndex = start + text.Length;
        box.Focus();
    }

    /// <summary>
    /// Closing brackets inside a name are doubled, so "a]b" becomes "[a]]b]".
    /// </summary>
    private static string Ref(string name) => "[" + name.Replace("]", "]]") + "]";

    private void InsertSelectedChannel()
    {
        if (ChannelList.SelectedItem is CalcChannelItem c)
        {
            InsertAtCaret(Ref(c.Name));
        }
    }

    private void OnChannelDoubleTapped(object? sender, RoutedEventArgs e)
    {
        InsertSelectedChannel();
    }

    private void OnInsertChannelClick(object? sender, RoutedEventArgs e)
    {
        InsertSelectedChannel();
    }

    private void OnFunctionDoubleTapped(object? sender, RoutedEventArgs e)
    {
        if (FunctionList.SelectedItem is CalcFunctionItem f)
        {
            InsertAtCaret(f.Insert);
        }
    }

    private void OnExampleChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is CalcChannelsViewModel vm && ExampleBox.SelectedItem is CalcExampleItem example)
        {
            vm.UseExample(example);
            // Reset the picker so choosing the same example again still fires the change.
            ExampleBox.SelectedItem = null;
        }
    }

    private void OnEditClick(object? sender, RoutedEventArgs e)
    {
        // The Edit button sits in the Calcs row template, so it inherits that row's CalcDef as its
        // DataContext.
        if (DataContext is CalcChannelsViewModel vm && (sender as Control)?.DataContext is J2534RamLogger.Avalonia.Services.CalcDef def)
        {
            vm.EditCommand.Execute(def);
        }
    }

    private void OnDeleteClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is CalcChannelsViewModel vm && (sender as Control)?.DataContext is J2534RamLogger.Avalonia.Services.CalcDef def)
        {
            vm.DeleteCommand.Execute(def);
        }
    }

    /// <summary>
    /// Show the panel as an overlay and return once it is dismissed.
    /// </summary>
    public static async Task ShowAsync(Visual owner, LogViewerViewModel host)
    {
        // Without an overlay layer the panel is never shown, and the method returns at once.
        if (OverlayLayer.GetOverlayLayer(owner) == null)
        {
            return;
        }

        var view = new CalcChannelsView
        {
            DataContext = new CalcChannelsViewModel(host),
            _result = new TaskCompletionSource<bool>(),
        };
        IDisposable sheet = OverlaySheet.Present(owner, view);
        // The finally block removes the sheet even if the await ends in an exception.
        try
        {
            await view._result.Task;
        }
        finally
        {
            sheet?.Dispose();
        }
    }

    public CalcChannelsView()
    {
        InitializeComponent();
    }
}
