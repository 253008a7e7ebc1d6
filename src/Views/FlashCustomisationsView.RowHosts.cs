/*
 * Builds row host controls that show their inherited data item through a template resource found
 * from this view.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;

namespace J2534RamLogger.Avalonia.Views;

public partial class FlashCustomisationsView : UserControl
{
    public void SetParentWindow(Window? window) { }

    // Row host: shows the current item through the shared "RowTemplate" resource.
    private Control BuildRowHost()
    {
        var host = new ContentControl();
        // Path "." binds Content to the host's own DataContext, so the host follows the current
        // item.
        host.Bind(ContentControl.ContentProperty, new Binding("."));
        host.ContentTemplate = this.FindResource("RowTemplate") as IDataTemplate;
        return host;
    }
}
