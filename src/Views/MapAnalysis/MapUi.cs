/*
 * Provides static helpers that the map-analysis panes call to build inputs, show file pickers and
 * dialogs, and colour heat-map cells. The control factories return new, unparented controls for
 * the caller to place. The picker, clipboard and dialog helpers are async and must be awaited
 * against the top level or window that owns them. Heat colouring runs from Heat (value to colour)
 * through Lerp, and then Luma and Text pick a readable foreground for that background; MapGridView
 * uses them together when drawing cells.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace J2534RamLogger.Avalonia.Views.MapAnalysis;

/// <summary>Small factories + heat-map helpers shared by the Map tab panes.</summary>
internal static class MapUi
{
    /// <summary>
    /// Shared brush instances reused by every caller; Dim also colours the grid headers and the
    /// corner text.
    /// </summary>
    public static readonly IBrush Dim = new SolidColorBrush(Color.Parse("#9AA0A6"));
    public static readonly IBrush Good = new SolidColorBrush(Color.Parse("#4CAF50"));
    public static readonly IBrush Warn = new SolidColorBrush(Color.Parse("#E0A030"));
    public static readonly IBrush Bad = new SolidColorBrush(Color.Parse("#E05050"));

    /// <summary>
    /// With dim false the foreground is left null, so the text inherits the theme colour.
    /// </summary>
    public static TextBlock Label(string text, bool dim = true) => new()
    {
        Text = text,
        Foreground = dim ? Dim : null,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 6, 0, 2)
    };

    /// <summary>
    /// A multi-line, non-wrapping monospace box keeps pasted tabular text in aligned columns; the
    /// caller fixes its height.
    /// </summary>
    public static TextBox Paste(string watermark, double height)
    {
        var t = new TextBox { Watermark = watermark, AcceptsReturn = true, Height = height };
        t.FontFamily = new FontFamily("Menlo,Cascadia Code,Consolas,monospace");
        t.FontSize = 11;
        t.TextWrapping = TextWrapping.NoWrap;
        return t;
    }

    /// <summary>
    /// dp sets the digits after the decimal point in the display format, e.g. dp = 2 gives "0.00",
    /// so 3.5 shows as 3.50; dp = 0 shows whole numbers only.
    /// </summary>
    public static NumericUpDown Num(decimal min, decimal max, decimal val, int dp = 0, decimal inc = 1) =>
        new()
        {
            Minimum = min,
            Maximum = max,
            Value = val,
            Increment = inc,
            FormatString = dp == 0 ? "0" : "0." + new string('0', dp),
            MinWidth = 120
        };

    /// <summary>
    /// The label fills the star column and wraps, while the control sits in the Auto column sized
    /// to its content; the label stays in column 0 by default.
    /// </summary>
    public static Grid Row(string label, Control c)
    {
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 2) };
        var l = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 8, 0) };
        Grid.SetColumn(c, 1);
        g.Children.Add(l);
        g.Children.Add(c);
        return g;
    }

    /// <summary>
    /// An empty box has a null Value, which reads as 0 here.
    /// </summary>
    public static double D(NumericUpDown n) => (double)n.Value.GetValueOrDefault();

    /// <summary>
    /// Returns null when the top level has no storage provider, when the picker returns no file, or
    /// when the chosen item has no local file-system path. The filter list offers the named
    /// patterns first, then an all-files choice.
    /// </summary>
    public static async Task<string?> PickOpen(TopLevel tl, string title, string patternName, params string[] patterns)
    {
        if (tl.StorageProvider == null) return null;
        var r = await tl.StorageProvider.OpenFilePickerRememberedAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType(patternName) { Patterns = patterns }, FilePickerFileTypes.All }
        });
        return r.Count == 0 ? null : r[0].TryGetLocalPath();
    }

    public static async Task<string?> PickSave(TopLevel tl, string title, string suggest, string ext)
    {
        if (tl.StorageProvider == null) return null;
        var f = await tl.StorageProvider.SaveFilePickerRememberedAsync(
            new FilePickerSaveOptions { Title = title, SuggestedFileName = suggest, DefaultExtension = ext });
        // Null when nothing is chosen or the chosen location has no local path.
        return f?.TryGetLocalPath();
    }

    public static async Task Copy(TopLevel tl, string text)
    {
        // Does nothing when no clipboard is available.
        if (tl.Clipboard != null) await tl.Clipboard.SetTextAsync(text);
    }

    // --- modal dialogs (match MainWindow's Yes/No pattern) ---------------------

    public static async Task Msg(Window owner, string title, string text)
    {
        var ok = new Button { Content = "OK", HorizontalAlignment = HorizontalAlignment.Right, MinWidth = 80 };
        var w = new Window
        {
            Title = title,
            Width = 520,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            Content = new StackPanel
            {
                Margin = new Thickness(16),
                Spacing = 14,
                Children =
                {
                    new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
                    ok
                }
            }
        };
        // Closing through the title bar also ends the await; there is no result to report either
        // way.
        ok.Click += (_, _) => w.Close();
        await w.ShowDialog(owner);
    }

    public static async Task<bool> Ask(Window owner, string title, string text,
        string yes = "Yes", string no = "No")
    {
        // Starts false, so any close other than the yes button, including the title-bar close,
        // answers no.
        var result = false;
        var yesBtn = new Button { Content = yes, MinWidth = 90 };
        var noBtn = new Button { Content = no, MinWidth = 90 };
        var w = new Window
        {
            Title = title,
            Width = 560,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            Content = new StackPanel
            {
                Margin = new Thickness(16),
                Spacing = 14,
                Children =
                {
                    new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Spacing = 8,
                        Children = { yesBtn, noBtn }
                    }
                }
            }
        };
        // Handlers are attached before ShowDialog, whose await only finishes once the window
        // closes, so result is final when it is returned.
        yesBtn.Click += (_, _) => { result = true; w.Close(); };
        noBtn.Click += (_, _) => w.Close();
        await w.ShowDialog(owner);
        return result;
    }

    // --- heat map colouring ----------------------------------------------------

    /// <summary>Lerp two colors; f is clamped to [0,1].</summary>
    public static Color Lerp(Color a, Color b, double f)
    {
        // Clamping also keeps each channel between a and b, so the byte cast cannot overflow; e.g.
        // R going from 0 to 200 at f = 0.5 gives 100. The cast drops fractions, and the result is
        // always opaque.
        f = Math.Clamp(f, 0, 1);
        return Color.FromRgb(
            (byte)(a.R + (b.R - a.R) * f),
            (byte)(a.G + (b.G - a.G) * f),
            (byte)(a.B + (b.B - a.B) * f));
    }

    /// <summary>Perceived luminance 0..255 (for choosing readable text).</summary>
    public static int Luma(Color c) => (int)(0.299 * c.R + 0.587 * c.G + 0.114 * c.B);

    /// <summary>
    /// The Luma weights sum to 1, so it spans 0..255; below 140 the background counts as dark and
    /// gets white text, otherwise near-black. Pure black (0) gets white, pure white (255) gets dark
    /// text.
    /// </summary>
    public static IBrush Text(Color bg) =>
        Luma(bg) < 140
            ? Brushes.White
            : new SolidColorBrush(Color.FromRgb(20, 20, 20));

    /// <summary>Heat ramp across 0..1 (also used for health shading).</summary>
    public static Color Heat(double t)
    {
        // NaN would pass through Clamp unchanged, so it is moved to the cool end first.
        if (double.IsNaN(t)) t = 0;
        t = Math.Clamp(t, 0, 1);
        // cool -> green -> amber -> hot
        Color a, b;
        double f;
        // Four equal quarter segments, each rescaled to 0..1 for Lerp; e.g. t = 0.6 falls in the
        // third segment with f = (0.6 - 0.5) / 0.25 = 0.4. t = 1 reaches the last branch with f =
        // 1, giving its end colour exactly.
        if (t < 0.25) { a = Color.FromRgb(0x30, 0x4E, 0xC8); b = Color.FromRgb(0x00, 0xA8, 0xBE); f = t / 0.25; }
        else if (t < 0.5) { a = Color.FromRgb(0x00, 0xA8, 0xBE); b = Color.FromRgb(0x00, 0xA0, 0x3E); f = (t - 0.25) / 0.25; }
        else if (t < 0.75) { a = Color.FromRgb(0x00, 0xA0, 0x3E); b = Color.FromRgb(0xE8, 0xBE, 0x00); f = (t - 0.5) / 0.25; }
        else { a = Color.FromRgb(0xE8, 0xBE, 0x00); b = Color.FromRgb(0xD0, 0x34, 0x28); f = (t - 0.75) / 0.25; }
        return Lerp(a, b, f);
    }

    /// <summary>Invariant formatting helpers.</summary>
    public static string Fmt(double v, string f = "0.##") => v.ToString(f, CultureInfo.InvariantCulture);
}
