/*
 * The views of the flash pages that have no workflow in this program: one line that says so.
 */
using Avalonia.Controls;
using Avalonia.Layout;

namespace J2534RamLogger.Avalonia.Views;

public abstract class NotInBuildView : UserControl
{
    protected NotInBuildView(string page) => Content = new TextBlock
    {
        Text = page + " is not part of this build.",
        Margin = new global::Avalonia.Thickness(24),
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
    };
}

public sealed class EgsFlashView() : NotInBuildView("BMW EGS (gearbox) flashing");

public sealed class Cp44FlashView() : NotInBuildView("CP44 flashing");

public sealed class Sq7Mdg1FlashView() : NotInBuildView("SQ7 MDG1 flashing");
