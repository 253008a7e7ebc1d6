/*
 * Builds in code the controls that the update screen's templates produce: a content presenter for
 * a templated control, plus per-item views for a status line, a warning line and a server-check
 * panel. Each builder creates fresh controls on every call and binds them to the templated owner
 * or to the item in their data context. The per-item views bind to the item's own properties,
 * while the check button looks past the item to the screen's view model for its command.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace J2534RamLogger.Avalonia.Views;

public partial class MobileSoftwareUpdateView : UserControl
{
    private partial class TemplateBuilders
    {
        public static ContentPresenter BuildContentPresenter(TemplatedControl owner, INameScope scope)
        {
            var presenter = new ContentPresenter
            {
                Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            // Template bindings mirror the owner's content, padding and minimum height, so values
            // set on the templated control reach this presenter.
            presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
            presenter.Bind(ContentPresenter.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
            presenter.Bind(Layoutable.MinHeightProperty, new TemplateBinding(Layoutable.MinHeightProperty));
            return presenter;
        }

        public static TextBlock BuildStatusText(object? item, INameScope scope)
        {
            var text = new TextBlock
            {
                FontFamily = new FontFamily(MonoFont),
                FontSize = 10.5,
                TextWrapping = TextWrapping.Wrap
            };
            text.Bind(TextBlock.TextProperty, new Binding("LastMapsConnectUpdateStatus"));
            text.BindClass("good", new Binding("IsUpToDate"), null);
            text.BindClass("bad", new Binding("!IsUpToDate"), null);
            return text;
        }

        public static TextBlock BuildWarningText(object? item, INameScope scope)
        {
            var text = new TextBlock
            {
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0)
            };
            // A binding with no path uses the whole data context, so an item whose text is "Low
            // battery" shows "⚠ Low battery".
            text.Bind(TextBlock.TextProperty, new Binding { StringFormat = "⚠ {0}" });
            // A resource observable re-applies the brush whenever the resource it finds changes,
            // for example on a theme switch.
            text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("AppWarnBrush"));
            return text;
        }

        public static StackPanel BuildServerCheckPanel(object? item, INameScope scope)
        {
            var panel = new StackPanel
            {
                Spacing = 2,
                Margin = new Thickness(0, 4, 0, 0)
            };

            var button = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
            panel.Children.Add(button);
            button.Bind(ContentControl.ContentProperty, new Binding("LastMapsConnectCheckedText"));
            button.Classes.Add("mini");
            // The item view's data context is the item, so the command is taken from the data
            // context of the nearest ancestor user control.
            button.Bind(Button.CommandProperty, new Binding("DataContext.CheckServerConnectionCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            });
            // An empty binding passes the item itself, so the command knows which entry to check.
            button.Bind(Button.CommandParameterProperty, new Binding());

            var checkedText = new TextBlock
            {
                FontSize = 10.5,
                TextWrapping = TextWrapping.Wrap
            };
            panel.Children.Add(checkedText);
            checkedText.Bind(TextBlock.TextProperty, new Binding("LastMapsConnectCheckedText"));
            checkedText.Classes.Add("dim");

            return panel;
        }
    }
}
