/*
 * Builds the control trees that the flash screen's lists use for options, progress steps and
 * status lines. These are shared static templates, created without the view's markup. Each
 * template binds by property name against whatever item it renders. Boolean flags on the item
 * switch style classes on and off, so styles can restyle the matching elements.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
#nullable disable
namespace J2534RamLogger.Avalonia.Views
{
    public partial class BmwEdc17FlashView : UserControl
    {
        public BmwEdc17FlashView()
        {
            InitializeComponent();
            OptionsBox.ItemTemplate = DescriptionTemplate;
            StepsList.ItemsPanel = SingleRowPanelTemplate;
            StepsList.ItemTemplate = StepTemplate;
            StatusList.ItemTemplate = StatusLineTemplate;
        }

        private async void OnOpenClick(object sender, global::Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (DataContext is ViewModels.BmwEdc17FlashViewModel vm && await SoftwareUpdateView.PickFlashFile(this) is { } path) vm.Open(path);
        }

        /// <summary>
        /// Shows an option as plain text taken from its Description property.
        /// </summary>
        private static readonly IDataTemplate DescriptionTemplate = new FuncDataTemplate<object>((item, scope) =>
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("Description"));
            return text;
        });

        /// <summary>
        /// Lays out the items in one row of equal-width cells, so five steps get five columns, each
        /// a fifth of the width.
        /// </summary>
        private static readonly ITemplate<Panel> SingleRowPanelTemplate = new FuncTemplate<Panel>(() => new UniformGrid { Rows = 1 });

        private static readonly IDataTemplate StepTemplate = new FuncDataTemplate<object>((item, scope) =>
        {
            var panel = new StackPanel
            {
                Spacing = 4,
                Margin = new Thickness(2, 0, 2, 0)
            };

            var bar = new Border();
            panel.Children.Add(bar);
            bar.Height = 6;
            bar.CornerRadius = new CornerRadius(3, 3, 3, 3);
            // Takes the base brush from the resources through an observable, so a resource change
            // reaches bars that are already shown; at style priority, so the stepDone/stepActive
            // styles of the view override it.
            bar.Bind(Border.BackgroundProperty, bar.GetResourceObservable("AppBorderBrush"), BindingPriority.Style);
            // A class is present only while its bound flag is true, so a step can carry stepDone,
            // stepActive, both or neither.
            bar.BindClass("stepDone", new Binding("Done"), null);
            bar.BindClass("stepActive", new Binding("Active"), null);

            var title = new TextBlock();
            panel.Children.Add(title);
            title.Bind(TextBlock.TextProperty, new Binding("Name"));
            title.FontSize = 12;
            title.HorizontalAlignment = HorizontalAlignment.Center;
            title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("AppTextDimBrush"), BindingPriority.Style);
            title.BindClass("stepDone", new Binding("Done"), null);
            title.BindClass("stepActive", new Binding("Active"), null);

            return panel;
        });

        private static readonly IDataTemplate StatusLineTemplate = new FuncDataTemplate<object>((item, scope) =>
        {
            var line = new SelectableTextBlock();
            line.Bind(TextBlock.TextProperty, new Binding("Text"));
            // These four flags are independent, so one line can carry several classes at once.
            line.BindClass("head", new Binding("IsHead"), null);
            line.BindClass("ok", new Binding("IsOk"), null);
            line.BindClass("warn", new Binding("IsWarn"), null);
            line.BindClass("bad", new Binding("IsBad"), null);
            // The list of families is a fallback chain, and the first one installed is used.
            line.FontFamily = new FontFamily("Cascadia Code,Consolas,monospace");
            line.FontSize = 12.5;
            line.TextWrapping = TextWrapping.Wrap;
            return line;
        });
    }
}
