/*
 * The "Configs sent to you" panel of a logging page; everything is bound to its PushedCfgPanel.
 */
using Avalonia.Controls;

namespace J2534RamLogger.Avalonia.Views;

public partial class PushedCfgPanelView : UserControl
{
    public PushedCfgPanelView() => InitializeComponent();
}
