/*
 * Builds and runs a modal form that collects a catalyst-heating choice and a 10×10 table of
 * pop-and-crackle durations, then hands back a validated Mg1CustomisationsResult or null.
 * BuildContent creates every control and the Apply/Cancel logic, and reports the outcome through a
 * callback. The window constructor uses that callback to store Result and close. ShowAsync instead
 * completes a task with it when the owner has no Window. Durations are held as whole hundredths of
 * a second, and only cells whose text differs from what was first shown are written into the
 * result.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using J2534RamLogger.Avalonia.ViewModels;
using System;
using System.Threading.Tasks;

namespace J2534RamLogger.Avalonia.Views;

/// <summary>
/// Result stays null unless Apply passes validation; Cancel and closing the window any other way
/// both leave it null.
/// </summary>
public sealed class Mg1CustomisationsWindow : Window
{
    public Mg1CustomisationsResult? Result { get; private set; }

    public Mg1CustomisationsWindow(Mg1CustomisationsInput input)
    {
        Title = "Customise flash file (MG1)";
        Width = 800;
        MaxHeight = 760;
        SizeToContent = SizeToContent.Height;
        MinWidth = 520;
        CanResize = true;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The callback both records the outcome and closes the window, so the window shuts only on
        // Cancel or on an Apply that passed validation.
        Content = BuildContent(input, c =>
        {
            Result = c;
            Close();
        });
    }

    /// <summary>
    /// Converts raw hundredths to a two-decimal, culture-invariant string, e.g. 150 becomes "1.50";
    /// the division by 100.0 keeps the fraction that integer division would drop.
    /// </summary>
    private static string Secs(int raw) => (raw / 100.0).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Shared by the window and the overlay. done receives null from Cancel or the finished result
    /// from a valid Apply, and is never called when a cell fails validation.
    /// </summary>
    private static Grid BuildContent(Mg1CustomisationsInput input, Action<Mg1CustomisationsResult?> done)
    {
        var body = new StackPanel { Margin = new global::Avalonia.Thickness(20), Spacing = 10 };

        var leave = new RadioButton { Content = "Leave as supplied", GroupName = "cat", IsVisible = input.AllowLeave };
        var on = new RadioButton { Content = "Catalyst heating ON (stock)", GroupName = "cat" };
        var off = new RadioButton { Content = "Catalyst heating OFF", GroupName = "cat" };
        // "Leave" is preselected only when it is allowed and Cat is 0; Cat 2 selects OFF; any
        // other value selects ON, including Cat 0 when leaving is not allowed.
        if (input.AllowLeave && input.Cat == 0) leave.IsChecked = true;
        else if (input.Cat == 2) off.IsChecked = true;
        else on.IsChecked = true;

        // The radio buttons exist even when hidden; Apply then ignores them and reports Cat 0.
        if (input.CatAvailable)
        {
            body.Children.Add(new TextBlock { Text = "Catalyst heating", FontSize = 15, FontWeight = FontWeight.SemiBold });
            body.Children.Add(leave);
            body.Children.Add(on);
            body.Children.Add(off);
            body.Children.Add(new TextBlock
            {
                Text = "Turns the catalyst warm-up strategy after a cold start on or off.",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12,
                Opacity = 0.75
            });
        }

        // Both arrays are indexed as rpm column × 10 + gear row. When sound tuning is unavailable
        // the cells stay null, which is why Apply checks for null before clearing backgrounds.
        TextBox[] cells = new TextBox[100];
        var original = new string[100];
        var err = new TextBlock { Foreground = Brushes.IndianRed, FontSize = 12, TextWrapping = TextWrapping.Wrap, IsVisible = false };

        if (input.SoundAvailable)
        {
            body.Children.Add(new TextBlock
            {
                Text = "Sound tuning / pops and crackles duration (seconds)",
                FontSize = 15,
                FontWeight = FontWeight.SemiBold,
                Margin = new global::Avalonia.Thickness(0, 8, 0, 0),
            });
            body.Children.Add(new TextBlock
            {
                Text = "How long the pops and crackles run, in seconds, for each engine speed (columns) and gear (rows). 0.00 turns it off for that cell. Only cells you change are applied"
                     + (input.SoundCurrent == null ? " (leave a cell blank to keep it as supplied)." : "."),
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12,
                Opacity = 0.75,
            });

            var grid = new Grid { Margin = new global::Avalonia.Thickness(0, 4, 0, 0) };
            // Eleven columns: a 56 px header column for the gear labels, then ten 62 px data
            // columns, one per rpm axis value.
            for (var c = 0; c <= 10; c++) grid.ColumnDefinitions.Add(new ColumnDefinition(c == 0 ? 56 : 62, GridUnitType.Pixel));
            for (var r = 0; r <= 10; r++) grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

            grid.Children.Add(Label("gear \\ rpm", 0, 0));
            for (var c = 0; c < 10; c++) grid.Children.Add(Label(Mg1SoundTuning.RpmAxis[c].ToString(System.Globalization.CultureInfo.InvariantCulture), c + 1, 0));
            for (var r = 0; r < 10; r++)
            {
                grid.Children.Add(Label(Mg1SoundTuning.GearAxis[r] == -1 ? "-1 (R)" : Mg1SoundTuning.GearAxis[r].ToString(System.Globalization.CultureInfo.InvariantCulture), 0, r + 1));
                for (var c = 0; c < 10; c++)
                {
                    // The index is column-major. For example, rpm column 3 and gear row 2 give
                    // index 32, and the error message decodes this back with i / 10 and i % 10.
                    var index = c * 10 + r; // rpm × gear
                    // With no current table every cell starts blank, and Apply then treats a cell
                    // left blank as "keep as supplied".
                    var initial = input.SoundCurrent != null ? Secs(input.SoundCurrent[index]) : "";
                    // Apply detects edits by comparing against this text, so retyping "1.50" as
                    // "1.5" counts as a change even though the value is the same.
                    original[index] = initial;
                    var cell = new TextBox
                    {
                        Text = initial,
                        Width = 58,
                        MinHeight = 26,
                        Padding = new global::Avalonia.Thickness(4, 2),
                        FontSize = 12,
                        Margin = new global::Avalonia.Thickness(1),
                        HorizontalContentAlignment = global::Avalonia.Layout.HorizontalAlignment.Right,
                    };
                    Grid.SetColumn(cell, c + 1);
                    Grid.SetRow(cell, r + 1);
                    grid.Children.Add(cell);
                    cells[index] = cell;
                }
            }
            body.Children.Add(new ScrollViewer { Content = grid, HorizontalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, VerticalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled });

            var quick = new StackPanel { Orientation = global::Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
            // Each button fills all 100 cells with one value. The foreach variable is fresh on
            // each pass, so every handler keeps its own sec.
            foreach (var sec in new[] { 0.5, 1.0, 2.0 })
            {
                var b = new Button { Content = "All " + sec.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " s", FontSize = 12 };
                b.Click += (_, _) => { foreach (var cell in cells) cell.Text = sec.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture); };
                quick.Children.Add(b);
            }
            // Restores the text first shown in each cell: the file's values when a table was
            // supplied, otherwise blanks, hence the "Clear" label.
            var reset = new Button { Content = input.SoundCurrent != null ? "Reset to file" : "Clear", FontSize = 12 };
            reset.Click += (_, _) => { for (var i = 0; i < cells.Length; i++) cells[i].Text = original[i]; };
            quick.Children.Add(reset);
            body.Children.Add(quick);
        }

        var apply = new Button { Content = "Apply", IsDefault = true, MinWidth = 90 };
        var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 90 };
        // IsCancel lets Escape trigger this as well, and both paths report null.
        cancel.Click += (_, _) => done(null);
        apply.Click += (_, _) =>
        {
            // Any error text and red cells from an earlier failed Apply are cleared before the
            // cells are checked again.
            err.IsVisible = false;
            foreach (var cell in cells) if (cell != null) cell.ClearValue(global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty);

            // Cat is 0 when the catalyst option is unavailable or "leave" is chosen, 2 for OFF,
            // and 1 for ON.
            var result = new Mg1CustomisationsResult
            {
                Cat = !input.CatAvailable ? 0
                    : leave.IsChecked == true ? 0
                    : off.IsChecked == true ? 2
                    : 1,
            };

            if (input.SoundAvailable)
            {
                var spec = new Mg1SoundTuning.Spec();
                for (var r = 0; r < 4; r++) spec.SetMask[r] = true;
                for (var i = 0; i < 100; i++)
                {
                    // Commas are accepted as decimal separators, so "1,5" is parsed as 1.5.
                    var text = (cells[i].Text ?? "").Trim().Replace(',', '.');
                    // Unchanged cells are skipped. A cell that was changed to blank is also
                    // skipped, so clearing a cell never writes a value.
                    if (text == original[i]) continue;           // only applied where the text changed
                    if (text.Length == 0 && original[i].Length == 0) continue;
                    if (text.Length == 0) continue;
                    // Rejects text that does not parse as a number, NaN, negatives, and anything
                    // from 2.555 seconds up (it would round past 2.55).
                    if (!double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var seconds)
                        || double.IsNaN(seconds) || seconds < 0 || seconds >= 2.555)
                    {
                        // Validation stops at the first bad cell: it is marked red, scrolled into
                        // view and focused, and returning here keeps the dialog open and discards
                        // the partly filled spec.
                        err.Text = $"Rpm {Mg1SoundTuning.RpmAxis[i / 10]}, gear {Mg1SoundTuning.GearAxis[i % 10]}: \"{cells[i].Text}\" is not a number from 0.00 to 2.55 (seconds).";
                        err.IsVisible = true;
                        cells[i].Background = Brushes.IndianRed;
                        cells[i].BringIntoView();
                        cells[i].Focus();
                        return;
                    }
                    // Seconds become whole hundredths, e.g. 1.25 becomes 125, with exact midpoints
                    // rounded away from zero.
                    spec.Raw[i] = (int)Math.Round(seconds * 100, MidpointRounding.AwayFromZero);
                }
                // Sound is left null whenever the spec reports itself empty.
                result.Sound = spec.IsEmpty ? null : spec;
            }

            done(result);
        };

        var buttons = new StackPanel
        {
            Orientation = global::Avalonia.Layout.Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Right
        };
        buttons.Children.Add(cancel);
        buttons.Children.Add(apply);

        // The footer sits outside the scrolling body, so the error text and buttons stay visible
        // however long the table is.
        var footer = new StackPanel { Margin = new global::Avalonia.Thickness(20, 6, 20, 14), Spacing = 6 };
        footer.Children.Add(err);
        footer.Children.Add(buttons);

        // The star row lets the body scroll within the available height, and the auto row sizes to
        // the footer.
        var rootGrid = new Grid();
        rootGrid.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        rootGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        var scroll = new ScrollViewer { Content = body };
        Grid.SetRow(scroll, 0);
        Grid.SetRow(footer, 1);
        rootGrid.Children.Add(scroll);
        rootGrid.Children.Add(footer);
        return rootGrid;
    }

    private static TextBlock Label(string text, int col, int row)
    {
        var lbl = new TextBlock { Text = text, FontSize = 11, Opacity = 0.8, VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center, HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center };
        Grid.SetColumn(lbl, col);
        Grid.SetRow(lbl, row);
        return lbl;
    }

    /// <summary>
    /// Shows the dialog as a window when the owner is hosted in one; otherwise presents it as an
    /// overlay sheet with a scrim that dims the page behind it.
    /// </summary>
    public static async Task<Mg1CustomisationsResult?> ShowAsync(Visual owner, Mg1CustomisationsInput input)
    {
        // Under a Window the dialog is shown modally and Result is read once it closes.
        if (global::Avalonia.Controls.TopLevel.GetTopLevel(owner) is Window w)
        {
            var dlg = new Mg1CustomisationsWindow(input);
            await dlg.ShowDialog(w);
            return dlg.Result;
        }

        // Continuations run asynchronously so that code after the await does not run inside the
        // button click handler that completes the task. TrySetResult also tolerates being called
        // more than once.
        var tcs = new TaskCompletionSource<Mg1CustomisationsResult?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var card = new Border
        {
            Margin = new global::Avalonia.Thickness(12),
            MaxWidth = 800,
            MaxHeight = 640,
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch,
            CornerRadius = new global::Avalonia.CornerRadius(12),
            BorderThickness = new global::Avalonia.Thickness(1),
            Child = BuildContent(input, c => tcs.TrySetResult(c)),
        };
        // Brushes follow the active theme's resources.
        card.Bind(Border.BackgroundProperty, card.GetResourceObservable("AppSurfaceBrush"));
        card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("AppBorderBrush"));
        var host = new Grid();
        // A semi-transparent black layer fills the host behind the card, with the card drawn on
        // top of it.
        host.Children.Add(new Border { Background = new SolidColorBrush(Color.FromArgb(153, 0, 0, 0)) });
        host.Children.Add(card);

        // When Present returns null the call ends with null, the same outcome as Cancel.
        IDisposable? sheet = OverlaySheet.Present(owner, host);
        if (sheet == null) return null;
        // The sheet handle is disposed once a result arrives, even if awaiting the task throws.
        try
        {
            return await tcs.Task;
        }
        finally
        {
            sheet.Dispose();
        }
    }

    /// <summary>Hooks the software update view model to this dialog.</summary>
    public static void Wire(Visual owner, object? dataContext)
    {
        // Only a SoftwareUpdateViewModel is hooked; any other data context is ignored. The hook
        // captures owner, so every later request opens the dialog over that same visual.
        if (dataContext is SoftwareUpdateViewModel vm)
            vm.Mg1CustomiseHook = input => ShowAsync(owner, input);
    }
}
