/*
 * Code-behind for the main window, which drives three visual effects and two guards. The effects
 * are a tiled chequer background that drifts between two skew targets on a timer, a sidebar
 * highlight that follows the selected nav item, and a busy state on the update button. The guards
 * block closing while a flash runs and send pages flagged OpensOwnWindow to a separate log viewer
 * window. The page selection itself comes from MainWindowViewModel through the DataContext.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using Avalonia.Threading;
using J2534RamLogger.Avalonia.Services;
using J2534RamLogger.Avalonia.ViewModels;

namespace J2534RamLogger.Avalonia.Views;

public partial class MainWindow : Window
{
    // Chequer wave behind the page content: every tick flips the skew target, and the Border's
    // 17.5s transform transition carries the chequer slowly toward it.
    private readonly DispatcherTimer _waveTimer = new() { Interval = TimeSpan.FromSeconds(17.5) };
    /// <summary>
    /// Starts false, so the first StepChequerWave call flips it to true and targets the
    /// "skewX(3deg) scale(1,1.012)" pose.
    /// </summary>
    private bool _waveToggle;
    /// <summary>
    /// Null while no log viewer is open. The window's Closed handler sets it back to null, so the
    /// next selection creates a fresh window.
    /// </summary>
    private LogViewerWindow? _logViewerWin;

    public MainWindow()
    {
        // Must run first, because the later steps use named controls such as ChequerBorder.
        InitializeComponent();
        
        Loaded += (_, _) =>
        {
            // Runs on Loaded because before layout there may be no item container to measure, and
            // the highlight would stay hidden.
            UpdateNavHighlight();
            // The manual update check is only offered where the update service applies.
            if (this.FindControl<Button>("UpdateButton") is { } updateButton)
                updateButton.IsVisible = UpdateService.Applicable;
        };
        // Quit guard: a flash that has started can't be cancelled, so the window stays open until it finishes.
        Closing += OnWindowClosing;

        // Builds the tile once at startup and again on every theme change, since the square colour
        // is fixed inside each brush.
        UpdateChequerBrush();
        ActualThemeVariantChanged += (_, _) => UpdateChequerBrush();

        _waveTimer.Tick += (_, _) => StepChequerWave();
        _waveTimer.Start();
        // Sets the first target immediately so the drift starts at once rather than after the
        // first 17.5s tick.
        StepChequerWave();
    }

    // Each tick starts a 17.5s transform transition toward the other wave position, so the chequer
    // drifts continuously — one full swing per 35s, slow enough not to be distracting.
    private void StepChequerWave()
    {
        _waveToggle = !_waveToggle;
        var op = _waveToggle
            ? "skewX(3deg) scale(1,1.012)"
            : "skewX(-3deg) scale(1,1)";
        ChequerBorder.RenderTransform = TransformOperations.Parse(op);
    }

    // 'Check for updates' button: swap the button into a busy state, run the check, show its result
    // for a few seconds, then restore the button.
    private async void OnCheckUpdatesClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button btn) return;
        // Disabling the button stops overlapping checks while one is awaited.
        btn.IsEnabled = false;
        btn.Content = "Checking…";
        btn.Content = await UpdateService.ManualCheckAsync(this);
        btn.IsEnabled = true;
        await Task.Delay(5000);
        btn.Content = "Check for updates";
    }

    private void OnWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        if (DataContext is MainWindowViewModel { IsFlashInProgress: true })
        {
            // Cancelling the event keeps the window open, and the reason goes to the app log
            // instead of a dialog.
            e.Cancel = true;
            AppLogService.Instance.PostError("Cannot close while a flash is in progress — a flash that has started cannot be cancelled; wait for it to finish.");
        }
    }

    // One 42px cell holding two 21px squares in opposite corners, so the tiled brush forms a
    // checkerboard. The square colour follows the light/dark theme variant.
    private void UpdateChequerBrush()
    {
        // The Light variant gets one grey and every other variant gets the other.
        var accent = new SolidColorBrush(ActualThemeVariant == ThemeVariant.Light
            ? Color.Parse("#5B6270")
            : Color.Parse("#9AA1AC"), 1);

        // Local helper that creates one 21x21 square at the given Canvas offset, filled with the
        // captured accent brush.
        Rectangle Square(double left, double top)
        {
            var rect = new Rectangle
            {
                Width = 21,
                Height = 21,
                Fill = accent
            };
            Canvas.SetLeft(rect, left);
            Canvas.SetTop(rect, top);
            return rect;
        }

        var tileVisual = new Canvas
        {
            Width = 42,
            Height = 42,
            Children = { Square(0, 0), Square(21, 21) }
        };
        // SourceRect and DestinationRect are both an absolute 42x42, so the tile repeats every
        // 42px without scaling. The squares sit at (0,0) and (21,21), which leaves the other two
        // quarters empty.
        ChequerBorder.Background = new VisualBrush
        {
            Visual = tileVisual,
            TileMode = TileMode.Tile,
            Stretch = Stretch.Fill,
            DestinationRect = new RelativeRect(0, 0, 42, 42, RelativeUnit.Absolute),
            SourceRect = new RelativeRect(0, 0, 42, 42, RelativeUnit.Absolute)
        };
    }

    private void OnOpenDashboardClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel { SelectedNav: { } nav }) return;
        // Only the two logging page types have a dashboard, so the button does nothing on any
        // other page.
        if (nav.Page is not (BasicLoggingViewModel or AdvancedRamLogViewModel)) return;
        DashboardWindow.OpenFor(nav.Page, nav.Title);
    }

    // A page whose OpensOwnWindow flag is set is shown in the log viewer window (opened once, then
    // brought forward), and the list selection goes back to the previously selected page.
    private void OnNavSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (e.AddedItems.Count > 0
            && e.AddedItems[0] is NavPageViewModel nav
            && nav.OpensOwnWindow)
        {
            if (_logViewerWin is null)
            {
                _logViewerWin = new LogViewerWindow
                {
                    DataContext = nav.Page
                };
                // Dropping the reference on close lets a later selection open a new window. A
                // window that is already open keeps the page it was first given.
                _logViewerWin.Closed += (_, _) => _logViewerWin = null;
                _logViewerWin.Show();
            }
            else
            {
                _logViewerWin.Activate();
            }
            if (e.RemovedItems.Count > 0 && e.RemovedItems[0] is NavPageViewModel removedNav)
            {
                // Put the selection back on the previous page.
                NavList.SelectedItem = removedNav;
            }
            return;
        }
        UpdateNavHighlight();
    }

    private void UpdateNavHighlight()
    {
        var index = NavList.SelectedIndex;
        var container = index >= 0 ? NavList.ContainerFromIndex(index) : null;
        if (container is null)
        {
            NavHighlight.IsVisible = false;
            return;
        }
        // Offset is relative to NavHost, the Grid shared with NavHighlight. For example, a
        // container 45px down gives "translate(0px,45px)", and the XAML's 0.22s transition slides
        // the highlight there. A null result falls back to (0,0).
        var offset = container.TranslatePoint(new(0, 0), NavHost) ?? default;
        NavHighlight.Width = container.Bounds.Width;
        NavHighlight.Height = container.Bounds.Height;
        NavHighlight.RenderTransform = TransformOperations.Parse(FormattableString.Invariant($"translate({offset.X}px,{offset.Y}px)"));
        NavHighlight.IsVisible = true;
    }
}
