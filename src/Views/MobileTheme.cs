/*
 * Builds a style collection whose rules are filled from its paired XAML when constructed.
 */
using Avalonia.Markup.Xaml;
using Avalonia.Styling;

namespace J2534RamLogger.Avalonia.Views
{
    public class MobileTheme : Styles
    {
        public MobileTheme()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
