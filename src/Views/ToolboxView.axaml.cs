/*
 * Code-behind that passes the toolbox log's plain text to the save and email helpers; the log
 * buttons' Click handlers read the lines from the bound view model.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using J2534RamLogger.Avalonia.ViewModels;

namespace J2534RamLogger.Avalonia.Views;

/// <summary>Code-behind for <c>ToolboxView</c>.</summary>
public partial class ToolboxView : UserControl
{
    public ToolboxView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// "Save log…" button. Saves the lines of <see cref="ToolboxViewModel.Log"/> through
    /// <see cref="LogSaveHelper"/>.
    /// </summary>
    private async void OnSaveLogClick(object? sender, RoutedEventArgs e)
    {
        // Without a bound view model there is no log to send, so the click does nothing.
        if (DataContext is not ToolboxViewModel vm)
        {
            return;
        }

        // Only each line's Text is passed; the colour flags are dropped.
        await LogSaveHelper.SaveLogAsync(this, vm.Log.Select(l => l.Text), "toolbox_log.txt");
    }

    /// <summary>"Email log…" button. See <see cref="OnSaveLogClick"/>.</summary>
    private async void OnEmailLogClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ToolboxViewModel vm)
        {
            return;
        }

        // The string is the email subject.
        await LogSaveHelper.EmailLogAsync(vm.Log.Select(l => l.Text), "J2534RamLogger - Toolbox log");
    }
}
