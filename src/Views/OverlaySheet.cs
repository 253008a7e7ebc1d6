/*
 * Places a control in the window's overlay layer so it covers all other content, inset by the
 * top-level's safe-area padding, and keeps its size matched to the layer. Present attaches a
 * bounds listener and the view together. It returns a handle whose disposal unhooks both, and that
 * teardown runs at most once.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace J2534RamLogger.Avalonia.Views;

/// <summary>
/// Presents a control as a sheet that sits on TOP of every shell region — the sidebar and
/// the topbar included — so modals and the command palette can never be hidden behind
/// the surrounding chrome.
///
/// The sheet is full-window: positioned and sized to the host's safe area (status /
/// navigation bars, display cutout) via the overlay layer, since a window-sized panel
/// hosted inside the content area would still slide underneath the topbar scrim.
/// </summary>
public static class OverlaySheet
{
    /// <summary>
    /// Adds the view to the owner's overlay layer, sized to the safe area measured in the
    /// top-level's coordinate space, and resizes it whenever the layer's bounds change.
    /// Disposing the result detaches the view. Returns null when no overlay layer exists.
    /// </summary>
    public static IDisposable? Present(Visual owner, Control view)
    {
        var layer = OverlayLayer.GetOverlayLayer(owner);
        if (layer == null) return null;

        Thickness safe = default;
        try
        {
            // The insets are read once here, so later resizing reuses these same margins against
            // the layer's new bounds.
            safe = TopLevel.GetTopLevel(owner)?.InsetsManager?.SafeAreaPadding ?? default;
        }
        catch
        {
            // No insets manager in this host — fall back to the window edges.
        }

        void size()
        {
            view.Margin = safe;
            // Example: a 400-wide layer with insets of 20 on the left and 10 on the right gives a
            // width of 370; Math.Max clamps the result to 0 if the insets exceed the layer.
            view.Width = Math.Max(0, layer.Bounds.Width - safe.Left - safe.Right);
            view.Height = Math.Max(0, layer.Bounds.Height - safe.Top - safe.Bottom);
        }

        // The view is sized before it is added, so its first layout already uses the inset
        // dimensions.
        size();

        void onLayerChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            // Only bounds changes trigger a resize; other property changes on the layer are
            // ignored.
            if (e.Property == Visual.BoundsProperty) size();
        }

        layer.PropertyChanged += onLayerChanged;
        layer.Children.Add(view);

        return new Removal(() =>
        {
            layer.PropertyChanged -= onLayerChanged;
            layer.Children.Remove(view);
        });
    }

    private sealed class Removal : IDisposable
    {
        private Action? _dispose;

        public Removal(Action dispose)
        {
            _dispose = dispose;
        }

        public void Dispose()
        {
            // The field is cleared before invoking, so repeated Dispose calls do nothing.
            var dispose = _dispose;
            _dispose = null;
            dispose?.Invoke();
        }
    }
}
