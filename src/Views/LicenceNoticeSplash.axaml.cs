/*
 * Loads the splash markup and binds its text, visibility and buttons to the licence notice
 * service.
 */
using Avalonia.Controls;

namespace J2534RamLogger.Avalonia.Views;

public partial class LicenceNoticeSplash : UserControl
{
    public LicenceNoticeSplash()
    {
        InitializeComponent();
        DataContext = J2534RamLogger.Avalonia.Services.LicenceNoticeService.Instance;
    }
}
