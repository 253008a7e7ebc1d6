/*
 * Defines a button that uploads the current log through LogUploadService and passes its Screen
 * value so the upload shows where it was pressed. Its face is built once it has loaded. Compact
 * mode shows a small icon with a tooltip. Otherwise a default text label is used, but only when no
 * content was supplied.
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
/// Generic upload button: uploads the current log to the server, labelled
/// with the screen given in <see cref="Screen"/>.</summary>
public sealed class UploadLogButton : Button
{
    public static readonly StyledProperty<string> ScreenProperty =
        AvaloniaProperty.Register<UploadLogButton, string>(nameof(Screen), "");

    /// <summary>Which screen this button is embedded in</summary>
    public string Screen
    {
        get => GetValue(ScreenProperty);
        set => SetValue(ScreenProperty, value);
    }

    public static readonly StyledProperty<bool> CompactProperty =
        AvaloniaProperty.Register<UploadLogButton, bool>(nameof(Compact));

    public bool Compact
    {
        get => GetValue(CompactProperty);
        set => SetValue(CompactProperty, value);
    }

    /// <summary>
    /// Reuses the standard Button theme, because otherwise this derived type would be styled under
    /// its own key and get no Button template.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(Button);

    protected override void OnLoaded(global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // Compact replaces any content set in markup. The full mode keeps supplied content and
        // only fills in a label when there is none.
        if (Compact)
        {
            Padding   = new Thickness(8, 4);
            MinHeight = 0;
            var icon = new Path
            {
                Data = Icons.Upload
            };
            icon.Classes.Add("ico");
            icon.Classes.Add("small");
            Content = icon;
            ToolTip.SetTip(this, "Upload log to server");
        }
        else if (Content == null)
        {
            Content = "Upload to server…";
        }
    }

    protected override async void OnClick()
    {
        base.OnClick();
        // An empty Screen, which is the registered default, is sent as "(unknown screen)".
        await LogUploadService.UploadAsync(this, string.IsNullOrEmpty(Screen) ? "(unknown screen)" : Screen);
    }
}
