/*
 * Fades the splash in when it opens and out on request, relying on the window's 0.4 s opacity
 * transition to animate each Opacity change.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace J2534RamLogger.Avalonia.Views;

public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent();

        // Fade in once the window is on screen.
        Opened += (_, _) =>
        {
            Opacity = 1;
        };
    }

    /// <summary>Fades the window out, then resolves so a caller can show the
    /// main window once the animation completes.</summary>
    public async Task FadeOutAsync()
    {
        Opacity = 0;
        // 420 ms outlasts the 400 ms transition, so callers resume only after the fade ends.
        await Task.Delay(420);
    }
}
