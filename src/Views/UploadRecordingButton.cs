/*
 * Defines a button that sends the most recent CSV recording through
 * LogUploadService.UploadCsvAsync, tagged with the screen it sits on. The file path comes from the
 * button's DataContext when that object implements IRecordingSource. The path is read at click
 * time, so it follows whatever the latest recording is. On load the button always sets a tooltip,
 * then builds either an icon-and-text panel for Compact or a default text label.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Layout;
using Avalonia.Media;
using J2534RamLogger.Avalonia.Services;

namespace J2534RamLogger.Avalonia.Views;

/// <summary>
/// One-tap upload of the most recently recorded CSV (compressed + encrypted).
/// Uses the <see cref="IRecordingSource.LastRecordingPath"/> of its data context.
/// </summary>
public sealed class UploadRecordingButton : Button
{
    public static readonly StyledProperty<string> ScreenProperty =
        AvaloniaProperty.Register<UploadRecordingButton, string>(nameof(Screen), "");

    public string Screen
    {
        get => GetValue(ScreenProperty);
        set => SetValue(ScreenProperty, value);
    }

    public static readonly StyledProperty<bool> CompactProperty =
        AvaloniaProperty.Register<UploadRecordingButton, bool>(nameof(Compact));

    public bool Compact
    {
        get => GetValue(CompactProperty);
        set => SetValue(CompactProperty, value);
    }

    protected override Type StyleKeyOverride => typeof(Button);

    protected override void OnLoaded(global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        base.OnLoaded(e);
        ToolTip.SetTip(this, "Send the last recorded CSV to support (compressed and encrypted).");
        if (Compact)
        {
            // Compact mode here still shows text beside the icon, unlike the icon-only form of the
            // log upload button.
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            var icon = new Path { Data = Icons.Upload };
            icon.Classes.Add("ico");
            panel.Children.Add(icon);
            panel.Children.Add(new TextBlock { Text = "Upload CSV…" });
            Content = panel;
        }
        else if (Content == null)
        {
            Content = "Upload recording…";
        }
    }

    protected override async void OnClick()
    {
        base.OnClick();
        // If the DataContext is missing or is not an IRecordingSource, null is passed as the path.
        var source = DataContext as IRecordingSource;
        await LogUploadService.UploadCsvAsync(this, source?.LastRecordingPath, string.IsNullOrEmpty(Screen) ? "(unknown screen)" : Screen);
    }
}
