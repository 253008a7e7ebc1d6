/*
 * Builds the recording screen from its paired markup; the constructor does nothing else.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace J2534RamLogger.Avalonia.Views;

/// <summary>
/// The simple screen: record channel values to a CSV, email it, or upload it to the shared
/// log store.
/// </summary>
public partial class BasicLoggingView : UserControl
{
    public BasicLoggingView()
    {
        // Creates the markup's controls and hooks their event handlers onto this instance.
        AvaloniaXamlLoader.Load(this);
    }
}
