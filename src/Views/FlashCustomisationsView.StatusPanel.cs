/*
 * Builds in code the bound parts of the flash-customisation view: a status panel stacking error,
 * headline, detail, warning and warning-list controls, plus templates for warning strings and
 * parameter groups. Every binding path resolves against the inherited data context, and each
 * control is hidden by its own boolean binding.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;
using J2534RamLogger.Avalonia.ViewModels;
namespace J2534RamLogger.Avalonia.Views;

public partial class FlashCustomisationsView : UserControl
{
    private static Control BuildStatusPanel()
    {
        var panel = new StackPanel { Spacing = 4 };

        var error = new TextBlock();
        panel.Children.Add(error);
        error.Bind(TextBlock.TextProperty, new Binding("ErrorMessage"));
        error.Bind(Visual.IsVisibleProperty, new Binding("HasError"));
        error.Classes.Add("bad");
        error.FontSize = 12;
        error.FontWeight = FontWeight.SemiBold;
        error.TextWrapping = TextWrapping.Wrap;

        var headline = new TextBlock();
        panel.Children.Add(headline);
        headline.Bind(TextBlock.TextProperty, new Binding("StatusHeadline"));
        // Headline and detail both bind visibility to HasStatus, so they always appear and
        // disappear together.
        headline.Bind(Visual.IsVisibleProperty, new Binding("HasStatus"));
        headline.FontSize = 12.5;
        headline.FontWeight = FontWeight.SemiBold;
        headline.TextWrapping = TextWrapping.Wrap;

        var detail = new TextBlock();
        panel.Children.Add(detail);
        detail.Bind(TextBlock.TextProperty, new Binding("StatusDetail"));
        detail.Bind(Visual.IsVisibleProperty, new Binding("HasStatus"));
        detail.Classes.Add("dim");
        detail.FontSize = 11.5;
        detail.TextWrapping = TextWrapping.Wrap;

        var warning = new TextBlock();
        panel.Children.Add(warning);
        warning.Bind(TextBlock.TextProperty, new Binding("WarningText"));
        warning.Bind(Visual.IsVisibleProperty, new Binding("HasWarning"));
        warning.Classes.Add("warn");
        warning.FontSize = 11.5;
        warning.TextWrapping = TextWrapping.Wrap;

        var warnings = new ItemsControl();
        panel.Children.Add(warnings);
        warnings.Bind(ItemsControl.ItemsSourceProperty, new Binding("Warnings"));
        warnings.Bind(Visual.IsVisibleProperty, new Binding("HasWarnings"));
        // Each string in Warnings gets a fresh line; the template ignores its arguments because
        // the line binds to the item itself.
        warnings.ItemTemplate = new FuncDataTemplate<string>((_, _) => BuildWarningLine());

        return panel;
    }

    private static Control BuildWarningLine()
    {
        var line = new TextBlock();
        // A binding with no path targets the data context, which the items control sets to each
        // string, so "Low voltage" renders as "⚠ Low voltage".
        line.Bind(TextBlock.TextProperty, new Binding { StringFormat = "⚠ {0}" });
        line.Classes.Add("warn");
        line.FontSize = 11.5;
        line.TextWrapping = TextWrapping.Wrap;
        line.Margin = new Thickness(0, 1, 0, 0);
        return line;
    }

    /// <summary>
    /// Each ParamGroupVm item gets new controls from BuildParamGroupContent; the template's
    /// arguments are ignored.
    /// </summary>
    private static IDataTemplate BuildParamGroupTemplate() =>
        new FuncDataTemplate<ParamGroupVm>((_, _) => BuildParamGroupContent());
}
