/*
 * Code-behind for a mobile logging screen that routes button clicks to the view model held in
 * DataContext, and ignores them when DataContext is any other type. Opening a config first asks
 * the view model for ready-made choices and falls back to the file browser when there are none.
 * Channel selection edits a picker created by the view model, which is applied once the sheet
 * returns. Saving and e-mailing the log use the app-wide log lines and need no view model.
 * Also builds the channel rows and activity lines, which the mobile Basic Logging page shares.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using J2534RamLogger.Avalonia.Services;
using J2534RamLogger.Avalonia.ViewModels;

namespace J2534RamLogger.Avalonia.Views;

public partial class MobileAdvancedRamLogView : UserControl
{
    public MobileAdvancedRamLogView()
    {
        InitializeComponent();
        // Calls PackPickerHook.Wire with each new data context, so it runs again whenever the view
        // model is swapped.
        DataContextChanged += (_, _) => PackPickerHook.Wire(this, DataContext);
    }

    private async void OnOpenCfgClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not AdvancedRamLogViewModel vm)
        {
            return;
        }

        var choices = await vm.CfgChoicesAsync();

        // With no ready-made configs, this goes straight to the file browser and passes it
        // vm.OpenCfgDirect.
        if (choices.Count == 0)
        {
            await ChannelListFileOps.OpenCfgAsync(this, vm.OpenCfgDirect);
            return;
        }

        // A blank or whitespace-only part number counts as not reported.
        var note = string.IsNullOrWhiteSpace(vm.EcuPartNumber)
            ? "Ready-made configs. Connect first to sort this ECU's to the top."
            : "This ECU reported " + vm.EcuPartNumber + " — its configs are listed first.";

        var picked = await PackPickerDialogView.ShowAsync(this, note, choices);
        // A null result opens nothing.
        if (picked != null)
        {
            await vm.OpenPackEntryAsync(picked);
        }
    }

    private async void OnBrowseCfgClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is AdvancedRamLogViewModel vm)
        {
            await ChannelListFileOps.OpenCfgAsync(this, vm.OpenCfgDirect);
        }
    }

    private async void OnBrowseCsvFolderClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is AdvancedRamLogViewModel vm)
        {
            // The chosen folder path is written to vm.CsvPath through the callback.
            await ChannelListFileOps.BrowseFolderAsync(this, p => vm.CsvPath = p);
        }
    }

    private async void OnChannelsClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not AdvancedRamLogViewModel vm)
        {
            return;
        }

        var picker = vm.CreatePicker();
        await ChannelPickerSheetView.ShowAsync(this, picker);
        // Runs only after ShowAsync completes, so the picker holds the final selection.
        vm.ApplyPickedChannels(picker);
    }

    private async void OnSaveLogClick(object sender, RoutedEventArgs e)
    {
        await LogSaveHelper.SaveLogAsync(this, AppLogService.Instance.AllLines(), "advanced_ram_log.txt");
    }

    private async void OnEmailLogClick(object sender, RoutedEventArgs e)
    {
        await LogSaveHelper.EmailLogAsync(AppLogService.Instance.AllLines(), "J2534RamLogger - Advanced RAM Logging log");
    }

    /// <summary>A channel row: tick to log, name, trend, value and unit of a Variable.</summary>
    internal static Control BuildVariableItem() => new Border
    {
        [!Border.BorderBrushProperty] = new DynamicResourceExtension("AppBorderBrush"),
        BorderThickness = new Thickness(0, 0, 0, 1),
        Padding = new Thickness(8, 3),
        Child = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,62,28"),
            ColumnSpacing = 6,
            Children =
            {
                new CheckBox
                {
                    [!CheckBox.IsCheckedProperty] = new Binding("Log"),
                    [!IsEnabledProperty] = new Binding("Selectable"),
                    MinHeight = 0,
                    Padding = new Thickness(0),
                    VerticalAlignment = VerticalAlignment.Center,
                },
                new TextBlock
                {
                    [Grid.ColumnProperty] = 1,
                    [!TextBlock.TextProperty] = new Binding("Name"),
                    [!ToolTip.TipProperty] = new Binding("Name"),
                    [!TextBlock.FontSizeProperty] = new DynamicResourceExtension("AppRowFontSize"),
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                },
                new SparklineControl
                {
                    [Grid.ColumnProperty] = 2,
                    [!SparklineControl.SourceProperty] = new Binding(),
                    Width = 46,
                    Height = 16,
                    VerticalAlignment = VerticalAlignment.Center,
                },
                new TextBlock
                {
                    [Grid.ColumnProperty] = 3,
                    [!TextBlock.TextProperty] = new Binding("Value"),
                    [!TextBlock.FontSizeProperty] = new DynamicResourceExtension("AppRowFontSize"),
                    Classes = { "num" },
                    TextAlignment = TextAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center,
                },
                new TextBlock
                {
                    [Grid.ColumnProperty] = 4,
                    [!TextBlock.TextProperty] = new Binding("Unit"),
                    [!TextBlock.FontSizeProperty] = new DynamicResourceExtension("AppRowFontSizeSmall"),
                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("AppTextDimBrush"),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            },
        },
    };

    /// <summary>An activity line (LogEntry); the "good"/"bad" classes colour it.</summary>
    internal static Control BuildLogEntryItem()
    {
        var line = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Text"),
            FontFamily = new FontFamily("Menlo,Cascadia Code,Consolas,monospace"),
            FontSize = 10.5,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        line.BindClass("good", new Binding("IsGood"), null);
        line.BindClass("bad", new Binding("IsBad"), null);
        return line;
    }

    internal static Panel BuildVariablesPanel() => new StackPanel();
}
