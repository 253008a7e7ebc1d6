/*
 * Builds, in code, the row template for one update step: BuildSegmentRow puts a header grid above
 * a wrapping panel of details and wraps both in a Border with the "row" class. Every text field
 * comes from BoundText, which binds to a property path resolved against the row's DataContext, a
 * FlashBlockRow (ShouldFlash, Number, Name, BlockId, AddressText, PayloadText, EraseText,
 * ChecksumText, HasChecksum, ProgressText, PreflightIsBad). Paired text blocks with opposite
 * visibility bindings mean only one checksum style and one status colour ever shows. The
 * constructor stacks the page: open, headline, candidates, these rows, flash, progress and log.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using J2534RamLogger.Avalonia.ViewModels;
using Avalonia.Layout;
using Avalonia.Media;

namespace J2534RamLogger.Avalonia.Views;

public partial class MobileSoftwareUpdateView : UserControl
{
    /// <summary>
    /// Comma-separated fallback list; the first installed font is used.
    /// </summary>
    private const string MonoFont = "Menlo,Cascadia Code,Consolas,monospace";

    public MobileSoftwareUpdateView()
    {
        DataContextChanged += (_, _) => Mg1CustomisationsWindow.Wire(this, DataContext);
        var open = new Button { Content = "Open flash file…" };
        open.Click += async (_, _) =>
        {
            if (DataContext is SoftwareUpdateViewModel vm && await SoftwareUpdateView.PickFlashFile(this) is { } path) vm.Open(path);
        };
        var candidates = new ItemsControl { ItemTemplate = new FuncDataTemplate<CandidateChoice>((_, _) =>
        {
            var b = new Button();
            b.Bind(ContentControl.ContentProperty, new Binding("ButtonText"));
            b.Bind(Button.CommandProperty, new Binding("DataContext.ChooseCandidateCommand") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) } });
            b.Bind(Button.CommandParameterProperty, new Binding());
            return b;
        }) };
        candidates.Bind(ItemsControl.ItemsSourceProperty, new Binding("Candidates"));
        var rows = new ItemsControl { ItemTemplate = new FuncDataTemplate<FlashBlockRow>((_, _) => BuildSegmentRow()) };
        rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Blocks"));
        var flash = new Button { Content = "Flash" };
        flash.Bind(Button.CommandProperty, new Binding("FlashCommand"));
        var progress = new ProgressBar { Maximum = 100 };
        progress.Bind(RangeBase.ValueProperty, new Binding("Progress"));
        var log = new ItemsControl { ItemTemplate = new FuncDataTemplate<string>((_, _) => BoundText(".", 10.5, mono: true)) };
        log.Bind(ItemsControl.ItemsSourceProperty, new Binding("Log"));
        var page = new StackPanel { Margin = new Thickness(12), Spacing = 6 };
        page.Children.AddRange([open, BoundText("Headline", 12), candidates, rows, flash, progress, BoundText("Status", 12), log]);
        Content = new ScrollViewer { Content = page };
    }

    /// <summary>Builds one row of the update step list.</summary>
    private static Control BuildSegmentRow()
    {
        // Disabled, so it only reflects IsDone and cannot be toggled by the user.
        var done = new CheckBox
        {
            IsEnabled = false,
            VerticalAlignment = VerticalAlignment.Center,
            MinHeight = 0,
            Padding = new Thickness(0),
            Margin = new Thickness(0, 0, 4, 0)
        };
        Grid.SetColumn(done, 0);
        done.Bind(ToggleButton.IsCheckedProperty, new Binding("ShouldFlash"));

        var index = BoundText("Number", 12, dim: true);
        index.VerticalAlignment = VerticalAlignment.Center;
        index.Margin = new Thickness(0, 0, 8, 0);
        Grid.SetColumn(index, 1);

        var name = BoundText("Name", 13.5);
        name.FontWeight = FontWeight.SemiBold;
        name.TextTrimming = TextTrimming.CharacterEllipsis;

        var id = BoundText("BlockId", 10.5, dim: true, format: "id {0}");
        id.VerticalAlignment = VerticalAlignment.Center;

        var title = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(title, 2);
        title.Children.Add(name);
        title.Children.Add(id);

        var range = BoundText("AddressText", 11, dim: true, mono: true);
        range.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(range, 3);

        // Only the title column is star-sized, so it absorbs the leftover width and the name's
        // ellipsis trimming takes effect when space runs short.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto")
        };
        header.Children.Add(done);
        header.Children.Add(index);
        header.Children.Add(title);
        header.Children.Add(range);

        var checksum = BoundText("ChecksumText", 11, mono: true);
        // Both checksum blocks show the same text; the "!" prefix negates the boolean, so exactly
        // one is visible, and the dim style marks the pending case.
        checksum.Bind(Visual.IsVisibleProperty, new Binding("HasChecksum"));

        var checksumPending = BoundText("ChecksumText", 11, dim: true);
        checksumPending.Bind(Visual.IsVisibleProperty, new Binding("!HasChecksum"));

        var statusOk = BoundText("ProgressText", 11);
        // A resource observable updates the brush whenever the resource changes, such as on a
        // theme switch.
        statusOk.Bind(TextBlock.ForegroundProperty, statusOk.GetResourceObservable("AppOkBrush"));
        statusOk.Bind(Visual.IsVisibleProperty, new Binding("!PreflightIsBad"));

        var statusBad = BoundText("ProgressText", 11);
        statusBad.Bind(TextBlock.ForegroundProperty, statusBad.GetResourceObservable("AppBadBrush"));
        statusBad.FontWeight = FontWeight.SemiBold;
        statusBad.Bind(Visual.IsVisibleProperty, new Binding("PreflightIsBad"));

        // The 24-unit left indent lines the details up past the checkbox column.
        var details = new WrapPanel
        {
            Margin = new Thickness(24, 0, 0, 0),
            ItemSpacing = 10,
            LineSpacing = 1
        };
        details.Children.Add(BoundText("PayloadText", 11, dim: true, mono: true));
        // For example, an Erase value of 3 displays as "erase 3".
        details.Children.Add(BoundText("EraseText", 11, dim: true, format: "erase {0}"));
        details.Children.Add(checksum);
        details.Children.Add(checksumPending);
        details.Children.Add(statusOk);
        details.Children.Add(statusBad);

        var content = new StackPanel { Spacing = 2 };
        content.Children.Add(header);
        content.Children.Add(details);

        var row = new Border
        {
            Padding = new Thickness(6, 7, 6, 7),
            Child = content
        };
        row.Classes.Add("row");
        return row;
    }

    private static TextBlock BoundText(string path, double fontSize, bool dim = false, bool mono = false, string? format = null)
    {
        var text = new TextBlock { FontSize = fontSize };
        if (mono) text.FontFamily = new FontFamily(MonoFont);
        if (dim) text.Classes.Add("dim");
        // When format is null, the value is shown unformatted.
        text.Bind(TextBlock.TextProperty, new Binding(path) { StringFormat = format });
        return text;
    }
}
