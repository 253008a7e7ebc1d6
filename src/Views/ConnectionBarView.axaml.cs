/*
 * Loads the connection bar's compiled markup; every control's state, including locking while
 * connected, comes from bindings to the main window's view-model.
 */
using Avalonia.Controls;

namespace J2534RamLogger.Avalonia.Views;

// The bar along the top edge that picks the route to the car. It offers the interface
// (J2534, BMW D-CAN, BMW ENET, DoIP or an older fixed-address ECU), the device, and the
// module or ECU to talk to. For the Ethernet routes it also takes the gateway and the
// target address.
//
// Code-behind is only InitializeComponent — the controls take the view-model via the
// DataContext.
public partial class ConnectionBarView : UserControl
{
    /// <summary>
    /// InitializeComponent builds the control tree from the markup; without it the bar stays empty.
    /// </summary>
    public ConnectionBarView() => InitializeComponent();
}
