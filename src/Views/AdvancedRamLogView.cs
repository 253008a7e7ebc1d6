/*
 * Declares a partial view class holding one static, shared panel template that produces
 * virtualizing stack panels.
 */
namespace J2534RamLogger.Avalonia.Views
{
    public partial class AdvancedRamLogView : global::Avalonia.Controls.UserControl
    {
        private static readonly global::Avalonia.Controls.Templates.FuncTemplate<global::Avalonia.Controls.Panel> LogItemsPanelTemplate =
            new global::Avalonia.Controls.Templates.FuncTemplate<global::Avalonia.Controls.Panel>(() =>
            {
                // Return a fresh panel on every call, because one Avalonia control cannot have two
                // parents.
                return new global::Avalonia.Controls.VirtualizingStackPanel();
            });
    }
}
