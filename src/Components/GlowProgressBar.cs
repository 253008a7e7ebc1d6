/*
 * Draws a rounded progress bar. When determinate, its fill eases toward Value/Maximum; when
 * indeterminate, it shows a segment bouncing back and forth, with stripes, a sweeping highlight
 * and a pulsing head glow while work is in progress. A 33 ms dispatcher timer drives Tick, which
 * advances the shared animation state (_shown, _phase, _bounce, _celebrate) from a stopwatch and
 * invalidates the visual; Render only reads that state. The timer starts on attach and in Wake,
 * which runs on Value, IsIndeterminate, IsDone and IsError changes, and it stops itself once nothing is
 * moving. Colours switch from blue/violet to green when done and to red on error, and a rising
 * IsDone plays a 1.1 s crest and an expanding ring.
 */
using System;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Rendering;
using Avalonia.Threading;

namespace J2534RamLogger.Avalonia.Components
{
    /// <summary>
    /// Smooth determinate or indeterminate progress bar with an animated "glow" fill. One custom-drawn
    /// rounded bar: a soft pulsing glow blob at the bar's head, an energy shimmer along the filled
    /// portion, a plasma sweep across it, and — when indeterminate — a segment bouncing along it. Colors
    /// follow [dim, bright] role pairs; the value eases; it CELEBRATES on done.
    /// </summary>
    public sealed class GlowProgressBar : Control
    {
        public static readonly StyledProperty<double> ValueProperty =
            AvaloniaProperty.Register<GlowProgressBar, double>(nameof(Value), 0.0);

        public static readonly StyledProperty<double> MaximumProperty =
            AvaloniaProperty.Register<GlowProgressBar, double>(nameof(Maximum), 100.0);

        /// <summary>
        /// When true, Target is 0 and the fill is drawn as a bouncing segment instead of a span
        /// from the left edge.
        /// </summary>
        public static readonly StyledProperty<bool> IsIndeterminateProperty =
            AvaloniaProperty.Register<GlowProgressBar, bool>(nameof(IsIndeterminate), false);

        public static readonly StyledProperty<bool> IsDoneProperty =
            AvaloniaProperty.Register<GlowProgressBar, bool>(nameof(IsDone), false);

        /// <summary>
        /// Error takes precedence over done in the colour choice, and it suppresses both the
        /// progress animation and the celebration.
        /// </summary>
        public static readonly StyledProperty<bool> IsErrorProperty =
            AvaloniaProperty.Register<GlowProgressBar, bool>(nameof(IsError), false);

        public double Value
        {
            get => GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public double Maximum
        {
            get => GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }

        public bool IsIndeterminate
        {
            get => GetValue(IsIndeterminateProperty);
            set => SetValue(IsIndeterminateProperty, value);
        }

        public bool IsDone
        {
            get => GetValue(IsDoneProperty);
            set => SetValue(IsDoneProperty, value);
        }

        public bool IsError
        {
            get => GetValue(IsErrorProperty);
            set => SetValue(IsErrorProperty, value);
        }

        // [dim, bright] per role.
        private static readonly Color BlueA = Color.FromRgb(0x3B, 0x82, 0xF6);
        private static readonly Color VioletB = Color.FromRgb(0x8B, 0x5C, 0xF6);
        private static readonly Color GreenA = Color.FromRgb(0x22, 0xB8, 0x6B);
        private static readonly Color GreenB = Color.FromRgb(0x5B, 0xE0, 0x9A);
        private static readonly Color RedA = Color.FromRgb(0xD9, 0x3F, 0x45);
        private static readonly Color RedB = Color.FromRgb(0xF0, 0x6A, 0x6E);

        static GlowProgressBar()
        {
            // Every listed property forces a redraw. Value, IsIndeterminate, IsDone and IsError
            // changes restart a stopped timer; Maximum just redraws once.
            AffectsRender<GlowProgressBar>(ValueProperty, MaximumProperty,
                IsIndeterminateProperty, IsDoneProperty, IsErrorProperty);
            ValueProperty.Changed.AddClassHandler<GlowProgressBar>((c, _) => c.Wake());
            IsIndeterminateProperty.Changed.AddClassHandler<GlowProgressBar>((c, _) => c.Wake());
            IsErrorProperty.Changed.AddClassHandler<GlowProgressBar>((c, _) => c.Wake());
            IsDoneProperty.Changed.AddClassHandler<GlowProgressBar>((c, _) => c.OnIsDoneChanged());
        }

        private void OnIsDoneChanged()
        {
            // _wasDone makes the celebration start only on a false-to-true edge, by resetting its
            // elapsed time to 0.
            if (IsDone && !_wasDone)
            {
                _celebrate = 0; // kick the one-shot celebration
            }
            Wake();
            _wasDone = IsDone;
        }

        /// <summary>
        /// About 30 frames per second; Tick measures real elapsed time, so a late tick does not
        /// slow the animation.
        /// </summary>
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        private readonly Stopwatch _clock = new Stopwatch();
        /// <summary>
        /// 0 means there is no previous frame, and Tick then assumes one nominal 33 ms step.
        /// </summary>
        private long _lastTicks;
        /// <summary>
        /// Fill fraction actually drawn, 0..1, easing toward Target.
        /// </summary>
        private double _shown;
        /// <summary>
        /// Seconds of animation time, accumulated only while Animating; it drives the stripes, the
        /// sweep and the pulse.
        /// </summary>
        private double _phase;
        /// <summary>
        /// Position in the indeterminate cycle, 0..1, wrapping every 1.6 s.
        /// </summary>
        private double _bounce;
        /// <summary>
        /// Cached stripe shape, valid for the height stored in _stripeH.
        /// </summary>
        private StreamGeometry? _stripe;
        private double _stripeH;
        /// <summary>
        /// Counts elapsed seconds rather than 0..1: Tick adds dt, and Render divides by
        /// CelebrateSeconds.
        /// </summary>
        private double _celebrate = -1; // progress of the one-shot celebration, -1 = not celebrating

        private const double CelebrateSeconds = 1.1;
        private bool _wasDone;

        public GlowProgressBar()
        {
            Height = 12;
            HorizontalAlignment = HorizontalAlignment.Stretch;
            _timer.Tick += (_, _) => Tick();
        }

        /// <summary>
        /// Fill fraction is Value/Maximum clamped to 0..1, and 0 when Maximum is not positive or
        /// when indeterminate. For example, Value 150 and Maximum 100 give 1, and Value -5 gives 0.
        /// </summary>
        private double Target => IsIndeterminate ? 0
            : Math.Max(0, Math.Min(1, Maximum <= 0 ? 0 : Value / Maximum));

        /// <summary>
        /// A determinate bar at 0 is not Animating, so it shows no stripes, sweep or glow.
        /// </summary>
        private bool Animating => !IsDone && !IsError && (IsIndeterminate || Target > 0);

        /// <summary>
        /// Uses the same threshold at which Tick snaps _shown onto Target.
        /// </summary>
        private bool Settled => Math.Abs(_shown - Target) < 0.0005;

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            // snap so a rebound/new bar's fill starts at the right place instead of easing in
            _shown = Target;
            // Clearing the last frame makes the first Tick use the nominal step instead of an
            // interval measured from before detach.
            _lastTicks = 0;
            _clock.Restart();
            _timer.Start();
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            // A detached bar keeps no timer running; reattaching restarts it.
            _timer.Stop();
            _clock.Stop();
            base.OnDetachedFromVisualTree(e);
        }

        /// <summary>Resume animating after idling.</summary>
        private void Wake()
        {
            // The VisualRoot check keeps a detached bar from starting its timer; attaching starts
            // it later anyway.
            if (!_timer.IsEnabled && VisualRoot != null)
            {
                _lastTicks = 0;
                _clock.Restart();
                _timer.Start();
            }
        }

        /// <summary>Advance the animation on the UI thread with real elapsed time. Skipped when hidden — nobody sees it.</summary>
        private void Tick()
        {
            // Returning before reading the clock leaves _lastTicks stale, so the next visible
            // tick's dt is capped at 0.2 s below.
            if (!IsEffectivelyVisible) return;
            long now = _clock.ElapsedTicks;
            // Converts stopwatch ticks to seconds; for example, 330,000 ticks at a 10 MHz
            // frequency give 0.033 s.
            double dt = _lastTicks == 0 ? 0.033 : (double)(now - _lastTicks) / Stopwatch.Frequency;
            _lastTicks = now;
            if (dt > 0.2) dt = 0.2;            // clamp (a sleep/stall) so nothing jumps
            bool animating = false;
            if (!Settled)
            {
                // k is the share of the remaining gap closed this frame. At dt 0.033, k = 1 -
                // e^-0.231 ≈ 0.206, and two 33 ms frames close the same share as one 66 ms frame.
                double k = 1 - Math.Exp(-dt * 7); // framerate-independent ease
                _shown += (Target - _shown) * k;
                // Snapping ends the asymptotic approach, so Settled becomes true and the timer can
                // stop.
                if (Math.Abs(_shown - Target) < 0.0005) _shown = Target;
                animating = true;
            }
            if (Animating)
            {
                _phase += dt;
                if (IsIndeterminate)
                    _bounce = (_bounce + dt / 1.6) % 1; // down and back
                animating = true;
            }
            if (_celebrate >= 0)
            {
                _celebrate += dt;
                // After 1.1 s the celebration ends by returning to the -1 sentinel.
                if (_celebrate >= CelebrateSeconds) _celebrate = -1;
                animating = true;
            }
            // A tick that changed nothing stops the timer, and Wake or reattaching restarts it.
            if (animating)
                InvalidateVisual();
            else if (!Animating && Settled && _celebrate < 0)
                _timer.Stop(); // fully settled: zero idle cost
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // Infinite width falls back to 160, and a cleared (NaN) Height falls back to 12.
            double width = double.IsInfinity(availableSize.Width) ? 160 : availableSize.Width;
            double height = double.IsNaN(Height) ? 12 : Height;
            return new Size(width, height);
        }

        private Color Res(string key, Color fallback)
        {
            // Looks the key up for the current theme variant; a missing key or a non-Color value
            // yields the fallback.
            if (this.TryFindResource(key, ActualThemeVariant, out var value) && value is Color c)
                return c;
            return fallback;
        }

        private static LinearGradientBrush Horizontal(Color a, Color b)
        {
            // Relative points stretch the gradient from the left edge to the right edge of
            // whatever shape it fills.
            var brush = new LinearGradientBrush { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative) };
            brush.GradientStops.Add(new GradientStop(a, 0));
            brush.GradientStops.Add(new GradientStop(b, 1));
            return brush;
        }

        public override void Render(DrawingContext ctx)
        {
            var bounds = Bounds;
            double w = bounds.Width, h = bounds.Height;
            // Too small for the rounded shape, so nothing at all is drawn.
            if (w <= 2 || h <= 2) return;
            // A radius of half the height gives fully rounded pill ends.
            double r = h / 2;
            var track = Res("AppBorderColor", Color.FromRgb(0x33, 0x38, 0x3F));
            ctx.DrawRectangle(new SolidColorBrush(track, 0.55), null,
                new RoundedRect(new Rect(0, 0, w, h), r));

            Color dim, bright;
            // Error is checked first, so an errored bar stays red even when IsDone is also true.
            if (IsError) { dim = RedA; bright = RedB; }
            else if (IsDone) { dim = GreenA; bright = GreenB; }
            else { dim = BlueA; bright = VioletB; }

            // the filled span: a solid bar, or a traveling head when indeterminate
            double filledX, filledW;
            if (IsIndeterminate)
            {
                // The segment is at least three heights or 30% of the width; for example, w 200
                // and h 12 give max(36, 60) = 60.
                double frag = Math.Max(h * 3, w * 0.30);
                // Triangle wave: _bounce 0.25 and 0.75 both give u 0.5, and 0.5 gives u 1.
                double u = _bounce <= 0.5 ? _bounce * 2 : (1 - _bounce) * 2;
                // Smoothstep slows the segment at both ends; u 0.5 stays 0.5, so with w 200 and
                // frag 60 the segment starts at x = 70.
                filledX = u * u * (3 - 2 * u) * (w - frag);
                filledW = frag;
            }
            else
            {
                filledX = 0;
                // Any nonzero fill is at least h wide, so the pill never shrinks below a circle;
                // for example, w 200 and _shown 0.03 give 6, raised to 12.
                filledW = _shown <= 0 ? 0 : Math.Max(h, w * _shown);
            }
            // With nothing filled, the highlight, glow and celebration are all skipped, including
            // for a done bar at zero.
            if (filledW <= 0) return;

            // Width is clipped to the track that remains after filledX, so the fill never runs
            // past the right edge.
            var fillRect = new Rect(filledX, 0, Math.Min(filledW, w - filledX), h);
            var fillClip = new RoundedRect(fillRect, r);
            var shadow = new BoxShadows(new BoxShadow
            {
                OffsetX = 0, OffsetY = 0, Blur = 10, Spread = 0,
                Color = Color.FromArgb((byte)(IsDone ? 0x46 : 0x6E), bright.R, bright.G, bright.B),
            });
            ctx.DrawRectangle(Horizontal(dim, bright), null, fillClip, shadow);

            // The clip keeps the highlight, stripes and sweep inside the rounded fill.
            using (ctx.PushClip(fillClip))
            {
                // glossy specular highlight over the upper half — reads as a lit liquid surface
                ctx.DrawRectangle(new SolidColorBrush(Colors.White, 0.16), null,
                    new Rect(fillRect.X, 0, fillRect.Width, h * 0.5));

                if (Animating)
                {
                    // For h 12: stripeW = max(14, 19.2) = 19.2, slant 9.6 and shift 8.4.
                    double stripeW = Math.Max(14, h * 1.6);
                    double slant = stripeW * 0.5;
                    double step = stripeW;
                    double shift = h * 0.7;
                    // re-baked stripe strip tile, recreated only when h changes
                    if (_stripe == null || Math.Abs(_stripeH - h) > 0.1)
                    {
                        _stripe = new StreamGeometry();
                        using (var sgc = _stripe.Open())
                        {
                            // Parallelogram with its top edge at shift..shift+slant and its bottom
                            // edge at 0..slant, so each stripe leans right.
                            sgc.BeginFigure(new Point(shift, 0), true);
                            sgc.LineTo(new Point(shift + slant, 0));
                            sgc.LineTo(new Point(slant, h));
                            sgc.LineTo(new Point(0, h));
                            sgc.EndFigure(true);
                        }
                        _stripeH = h;
                    }
                    var stripeBrush = new SolidColorBrush(Colors.White, 0.13);
                    // Stripes drift right at 26 px/s, wrapping every stripeW, so the repeating
                    // pattern never jumps.
                    double offset = (_phase * 26) % stripeW;
                    // Starting one stripe plus shift to the left covers stripes that are entering
                    // from the left edge; the clip trims the overflow.
                    for (double x = fillRect.X - stripeW - shift + offset; x < fillRect.Right + shift; x += step)
                    {
                        // cached stripe geometry, translated per stripe
                        using (ctx.PushTransform(Matrix.CreateTranslation(x, 0)))
                            ctx.DrawGeometry(stripeBrush, null, _stripe);
                    }

                    // soft plasma sweep crossing the fill
                    double wave = (_phase / 2) % 1;
                    // The band is at least 40 px wide.
                    double bandW = Math.Max(40, fillRect.Width * 0.28);
                    // Every 2 s the band travels from fully left of the fill (wave 0 gives X -
                    // bandW) to fully right of it (wave 1 gives Right + bandW).
                    double wx = fillRect.X - bandW + wave * (fillRect.Width + bandW * 2);
                    var sweep = new LinearGradientBrush { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative) };
                    sweep.GradientStops.Add(new GradientStop(Color.FromArgb(0, 255, 255, 255), 0));
                    sweep.GradientStops.Add(new GradientStop(Color.FromArgb(105, 255, 255, 255), 0.5));
                    sweep.GradientStops.Add(new GradientStop(Color.FromArgb(0, 255, 255, 255), 1));
                    ctx.DrawRectangle(sweep, null, new Rect(wx, 0, bandW, h));
                }
            }

            // pulsing glow blob riding the head (determinate), drawn past the fill's edge
            if (Animating && !IsIndeterminate)
            {
                // pulse ranges over 0..1, with a period of 2π/4.2 ≈ 1.5 s.
                double pulse = 0.5 + 0.5 * Math.Sin(_phase * 4.2);
                // Radius ranges from 1.5h to 1.85h; for h 12 that is 18 to 22.2.
                double blobR = h * (1.5 + 0.35 * pulse);
                // radial glow, rebuilt per frame
                var blob = new RadialGradientBrush();
                // Centre alpha swings between 120 and 200 with the pulse and fades to clear at the
                // rim.
                blob.GradientStops.Add(new GradientStop(Color.FromArgb((byte)(120 + 80 * pulse), bright.R, bright.G, bright.B), 0));
                blob.GradientStops.Add(new GradientStop(Color.FromArgb(0, bright.R, bright.G, bright.B), 1));
                // Centred just inside the fill's right end and drawn outside the clip, so the glow
                // spills past the edge.
                ctx.DrawEllipse(blob, null, new Point(fillRect.Right - r * 0.5, h / 2), blobR, blobR);
            }

            // one-shot celebration on done: a bright crest sweeping the bar + an expanding shine ring
            if (_celebrate >= 0 && IsDone && !IsError)
            {
                double prog = _celebrate / CelebrateSeconds;                  // 0..1
                // Cubic ease-out: the motion starts fast and slows down near the end.
                double eased = 1 - Math.Pow(1 - prog, 3);                     // ease-out
                using (ctx.PushClip(fillClip))
                {
                    // a bright band sweeping left→right across the fill
                    double fcx = -filledW + eased * (filledW * 2);
                    // fcx runs from -filledW to +filledW, so the band enters from the left and
                    // exits fully past the fill.
                    double cbandW = filledW * 0.7;
                    var crest = new LinearGradientBrush { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative) };
                    crest.GradientStops.Add(new GradientStop(Color.FromArgb(0, 255, 255, 255), 0));
                    // The centre alpha fades linearly from 190 to 0, while the position eases out.
                    crest.GradientStops.Add(new GradientStop(Color.FromArgb((byte)(190 * (1 - prog)), 255, 255, 255), 0.5));
                    crest.GradientStops.Add(new GradientStop(Color.FromArgb(0, 255, 255, 255), 1));
                    ctx.DrawRectangle(crest, null, new Rect(fillRect.X + fcx, 0, cbandW, h));
                }
                // expanding sonar ring around the head (drawn outside the clip so it bursts past the edge)
                double ds = h * (0.6 + eased * 3.2);
                // The ring's alpha drops from 180 to 0 as its radius ds grows from 0.6h to 3.8h;
                // for h 12 that is 7.2 to 45.6.
                byte alpha = (byte)(Math.Max(0, 1 - eased) * 180);
                if (alpha > 0)
                {
                    // radial burst ring, rebuilt per frame
                    var burst = new RadialGradientBrush();
                    burst.GradientStops.Add(new GradientStop(Color.FromArgb(0, bright.R, bright.G, bright.B), 0));
                    // Peaking at 0.75 of the radius with clear stops on both sides makes it read
                    // as a ring rather than a disc.
                    burst.GradientStops.Add(new GradientStop(Color.FromArgb(alpha, bright.R, bright.G, bright.B), 0.75));
                    burst.GradientStops.Add(new GradientStop(Color.FromArgb(0, bright.R, bright.G, bright.B), 1));
                    ctx.DrawEllipse(burst, null, new Point(fillRect.Right - r * 0.5, h / 2), ds, ds);
                }
            }
        }
    }
}
