/*
 * Builds, in code rather than markup, the templates the customisation screen uses: a wrapping
 * panel for the option list, a button for each option and a description text for each option. Each
 * created control binds by property name to the item it renders, so any item exposing IsSelected,
 * SelectCommand, Label and the other names can be shown.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace J2534RamLogger.Avalonia.Views;

public partial class FlashCustomisationsView : UserControl
{
    /// <summary>
    /// Each use of this shared template runs the factory, so every items control gets its own
    /// WrapPanel.
    /// </summary>
    internal static ITemplate<Panel?> OptionsPanelTemplate { get; } =
        new FuncTemplate<Panel?>(() => new WrapPanel());

    internal static IDataTemplate OptionButtonTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => CreateOptionButton());

    internal static IDataTemplate OptionDescriptionTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => CreateOptionDescription());

    private static Button CreateOptionButton()
    {
        var button = new Button();
        button.Classes.Add("opt");
        // Adds the accent class while IsSelected is true, so styles highlight the selected option.
        button.BindClass("accent", new Binding("IsSelected"), null);
        button.Bind(Button.CommandProperty, new Binding("SelectCommand"));
        button.Bind(ToolTip.TipProperty, new Binding("ToolTip"));

        var content = new StackPanel { Spacing = 1 };

        var title = new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        title.Bind(TextBlock.TextProperty, new Binding("Label"));
        content.Children.Add(title);

        var subtitle = new TextBlock
        {
            FontSize = 10,
            Opacity = 0.8,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        subtitle.Bind(TextBlock.TextProperty, new Binding("SubLabel"));
        // Hides the subtitle when HasSubLabel is false, so no empty line sits under the title.
        subtitle.Bind(Visual.IsVisibleProperty, new Binding("HasSubLabel"));
        content.Children.Add(subtitle);

        button.Content = content;
        return button;
    }

    private static TextBlock CreateOptionDescription()
    {
        var text = new TextBlock
        {
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 1)
        };
        text.Bind(TextBlock.TextProperty, new Binding("Description"));
        text.Classes.Add("dim");
        // The dim class stays on, so a selected description carries both dim and sel, and the
        // styles decide which wins.
        text.BindClass("sel", new Binding("IsSelected"), null);
        return text;
    }
}
