using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace RobloShaders;

public partial class App : Application
{
    private static System.Threading.Mutex? _single;

    protected override void OnStartup(StartupEventArgs e)
    {
        // The named mutex is held in a static field so it stays owned for the process lifetime; a
        // second launch sees it taken and exits.
        _single = new System.Threading.Mutex(true, "RobloShaders.SingleInstance", out bool first);
        if (!first) { Shutdown(); return; }
        DispatcherUnhandledException += (_, a) =>
        {
            // The log is appended under the roaming application data folder; marking the exception
            // handled keeps the app running after the message.
            File.AppendAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RobloShaders", "crash.log"), a.Exception + "\n");
            MessageBox.Show(a.Exception.Message, "RobloShaders"); a.Handled = true;
        };
        base.OnStartup(e);
        new MainWindow().Show();
    }
}

/// <summary>
/// Global UI polish: sound on interactions + spring animations. Applies to every
/// Button/Tab without per-control setup.
/// </summary>
public static class Fx
{
    public static bool Anim = true, Sound = true;
    public static double Volume = 0.5;
    private static readonly Dictionary<string, MediaPlayer> _snd = new();
    private static bool _hooked;

    public static void Init(bool anim, bool sound, double volume)
    {
        // Animations stay off whenever the system has client-area animation disabled, whatever the
        // setting passed in.
        Anim = anim && SystemParameters.ClientAreaAnimation; Sound = sound; Volume = volume;
        foreach (var p in _snd.Values) p.Volume = volume;
        // Sound files are loaded only on the first call; later calls just update volume. A missing
        // or unreadable file simply leaves that sound silent.
        if (_snd.Count == 0)
            foreach (var n in new[] { "click", "hover", "tick", "toggle", "on", "off", "whoosh" })
            {
                var f = Path.Combine(AppContext.BaseDirectory, "Sounds", n + ".wav");
                if (File.Exists(f)) try { var mp = new MediaPlayer { Volume = volume }; mp.Open(new Uri(f)); _snd[n] = mp; } catch { }
            }
        // Class handlers are global and cannot be removed, so they are registered once only.
        if (_hooked) return; _hooked = true;

        EventManager.RegisterClassHandler(typeof(Button), UIElement.MouseEnterEvent,
            new MouseEventHandler((s, _) => { if (s is Button b && b.IsEnabled && !IsNav(b)) { Scale(b, 1.04, 120); HoverSnd(); } }));
        EventManager.RegisterClassHandler(typeof(Button), UIElement.MouseLeaveEvent,
            new MouseEventHandler((s, _) => { if (s is Button b && !IsNav(b)) Scale(b, 1.0, 160); }));
        EventManager.RegisterClassHandler(typeof(Button), UIElement.PreviewMouseLeftButtonDownEvent,
            new MouseButtonEventHandler((s, _) => { if (s is Button b && !IsNav(b)) Scale(b, 0.94, 70); }));
        EventManager.RegisterClassHandler(typeof(Button), UIElement.PreviewMouseLeftButtonUpEvent,
            new MouseButtonEventHandler((s, _) => { if (s is Button b && !IsNav(b)) Scale(b, b.IsMouseOver ? 1.04 : 1.0, 380, spring: true); }));
        EventManager.RegisterClassHandler(typeof(ButtonBase), ButtonBase.ClickEvent,
            new RoutedEventHandler((s, _) => Play(s is ToggleButton ? "toggle" : "click")));
        EventManager.RegisterClassHandler(typeof(Selector), Selector.SelectionChangedEvent,
            new SelectionChangedEventHandler((s, e) => { if (ReferenceEquals(e.OriginalSource, s) && s is ListBox) Play("tick"); }));
    }
    private static bool IsNav(FrameworkElement b) => b.Uid == "nav";     // sidebar does its own

    public static void Play(string name)
    {
        if (!Sound || !_snd.TryGetValue(name, out var p)) return;
        // Rewinding before Play lets the same sound restart when clicked again quickly.
        try { p.Stop(); p.Position = TimeSpan.Zero; p.Volume = Volume; p.Play(); } catch { }
    }
    private static long _lastHover;
    private static void HoverSnd()
    { long t = Environment.TickCount64; if (t - _lastHover < 70) return; _lastHover = t; Play("hover"); }

    private static (ScaleTransform s, TranslateTransform t) Tx(FrameworkElement e)
    {
        // An existing group is reused only when it has exactly this scale-then-translate shape, so
        // repeated calls share one pair of transforms. Any other RenderTransform on the element is
        // replaced.
        if (e.RenderTransform is TransformGroup g && g.Children.Count == 2 &&
            g.Children[0] is ScaleTransform s && g.Children[1] is TranslateTransform t) return (s, t);
        var sc = new ScaleTransform(1, 1); var tr = new TranslateTransform();
        e.RenderTransformOrigin = new Point(.5, .5);
        e.RenderTransform = new TransformGroup { Children = { sc, tr } };
        return (sc, tr);
    }

    private static void Scale(FrameworkElement e, double to, int ms, bool spring = false)
    {
        if (!Anim) return;
        var s = Tx(e).s;
        IEasingFunction ease = spring
            ? new ElasticEase { EasingMode = EasingMode.EaseOut, Oscillations = 1, Springiness = 4 }
            : new QuadraticEase { EasingMode = EasingMode.EaseOut };
        var a = new DoubleAnimation(to, TimeSpan.FromMilliseconds(ms)) { EasingFunction = ease };
        s.BeginAnimation(ScaleTransform.ScaleXProperty, a);
        s.BeginAnimation(ScaleTransform.ScaleYProperty, a);
    }
    private static void Move(TranslateTransform t, DependencyProperty p, double to, int ms, int delay = 0) =>
        t.BeginAnimation(p, new DoubleAnimation(to, TimeSpan.FromMilliseconds(ms)) { BeginTime = TimeSpan.FromMilliseconds(delay), EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });

    /// <summary>
    /// The offset of a ScrollViewer is read-only, so this attached property is what gets animated;
    /// each animated value is pushed through ScrollToVerticalOffset.
    /// </summary>
    private static readonly DependencyProperty OffsetProp =
        DependencyProperty.RegisterAttached("Offset", typeof(double), typeof(Fx),
            new PropertyMetadata(0.0, (d, e) => ((ScrollViewer)d).ScrollToVerticalOffset((double)e.NewValue)));

    /// <summary>Sidebar nav button: stagger-slide in, slides on hover, spring press,
    /// and opts out of the global spring so the glide stays smooth.</summary>
    public static void NavButton(Button b, int index)
    {
        b.Uid = "nav";                                          // exclude from global hover/press spring
        var t = Tx(b).t;
        b.MouseEnter += (_, _) => { if (Anim) Move(t, TranslateTransform.XProperty, 7, 140); HoverSnd(); };
        b.MouseLeave += (_, _) => { if (Anim) Move(t, TranslateTransform.XProperty, 0, 200); };
        b.PreviewMouseLeftButtonDown += (_, _) => Scale(b, 0.96, 60);
        b.PreviewMouseLeftButtonUp += (_, _) => Scale(b, 1.0, 320, spring: true);
        if (!Anim) return;
        b.Opacity = 0; t.X = -24;
        // Each nav button delays its entry by 45 ms more than the previous: index 2 starts at 170
        // ms.
        b.Loaded += (_, _) => { b.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(320)) { BeginTime = TimeSpan.FromMilliseconds(80 + index * 45) }); Move(t, TranslateTransform.XProperty, 0, 420, 80 + index * 45); };
    }

    /// <summary>Page transition: slide up + fade in (called per tab selection).</summary>
    public static void PageIn(FrameworkElement host)
    {
        Play("whoosh");
        if (!Anim) return;
        var t = Tx(host).t; t.Y = 20;
        host.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(260)));
        Move(t, TranslateTransform.YProperty, 0, 340);
    }

    /// <summary>Main window smooth entry: fade in once loaded.</summary>
    public static void WindowIn(Window w)
    {
        if (!Anim) return;
        w.Opacity = 0;
        w.Loaded += (_, _) => w.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(420)) { EasingFunction = new QuadraticEase() });
    }

    /// <summary>Card hover lift: shadow + rise on enter, settle on leave.</summary>
    public static void Lift(Border c)
    {
        var t = Tx(c).t;
        c.MouseEnter += (_, _) =>
        {
            if (!Anim) return;
            var sh = new System.Windows.Media.Effects.DropShadowEffect { Color = Colors.Black, BlurRadius = 0, ShadowDepth = 4, Opacity = 0, Direction = 270 };
            c.Effect = sh;
            sh.BeginAnimation(System.Windows.Media.Effects.DropShadowEffect.BlurRadiusProperty, new DoubleAnimation(22, TimeSpan.FromMilliseconds(180)));
            sh.BeginAnimation(System.Windows.Media.Effects.DropShadowEffect.OpacityProperty, new DoubleAnimation(.55, TimeSpan.FromMilliseconds(180)));
            Move(t, TranslateTransform.YProperty, -3, 160);
        };
        c.MouseLeave += (_, _) =>
        {
            if (!Anim) return;
            Move(t, TranslateTransform.YProperty, 0, 220);
            if (c.Effect is System.Windows.Media.Effects.DropShadowEffect sh)
            {
                var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(200));
                // The check runs when the fade ends because the pointer may have come back during
                // it; the new enter has already set a fresh shadow that must not be cleared.
                fade.Completed += (_, _) => { if (!c.IsMouseOver) c.Effect = null; };
                sh.BeginAnimation(System.Windows.Media.Effects.DropShadowEffect.OpacityProperty, fade);
            }
        };
    }

    /// <summary>Smooth scroll: the wheel glides to a target offset instead of jumping.
    /// Nested scrollers keep their own wheel behavior.</summary>
    public static void SmoothScroll(ScrollViewer sv)
    {
        double target = 0;                 // accumulates while one glide is in flight (momentum)
        bool busy = false;
        sv.PreviewMouseWheel += (_, e) =>
        {
            if (!Anim) return;                                  // animations off → native scrolling
            // Both visual and logical parents are walked because the wheel source may be a content
            // element that is not a Visual. The walk stops at this viewer, so only scrollers
            // nested inside it opt out.
            for (var o = e.OriginalSource as DependencyObject; o != null && o != sv; o = o is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(o) : LogicalTreeHelper.GetParent(o))
                if (o is ScrollViewer) return;   // let the nested one handle it
            e.Handled = true;
            double cur = sv.VerticalOffset;
            if (!busy) target = cur;           // fresh glide: start from wherever we are (never snap back)
            // Wheel delta is positive when rolling up, so subtracting it scrolls up; one standard
            // notch of 120 moves 96 pixels. Clamping to 0..ScrollableHeight keeps the target
            // inside the content even after many fast notches.
            target = Math.Clamp(target - e.Delta * 0.8, 0, sv.ScrollableHeight);
            busy = true;                       // further notches keep this animation and retarget it
            // The animation runs from the live offset so a retarget never jumps. FillBehavior.Stop
            // releases the attached property on completion, so later native scrolls are not
            // overridden by a held value; the property then falls back to its base value, which is
            // set to the target so the viewer stays where the glide ended instead of going to 0.
            var a = new DoubleAnimation(cur, target, TimeSpan.FromMilliseconds(280)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }, FillBehavior = FillBehavior.Stop };
            a.Completed += (_, _) => { busy = false; sv.SetValue(OffsetProp, target); };   // → next glide starts from the real offset
            sv.BeginAnimation(OffsetProp, a);
        };
    }

    /// <summary>Staggered reveal: rows rise-and-fade once as they scroll into view.
    /// Falls back to revealing whatever is left after a short timer so
    /// nothing can stay invisible if the scroll events never fire.</summary>
    public static void Reveal(ScrollViewer sv, Panel p)
    {
        if (!Anim) return;
        var pending = p.Children.OfType<FrameworkElement>().ToList();
        foreach (var r in pending) { r.Opacity = 0; Tx(r).t.Y = 26; }
        void scan()
        {
            int i = 0;
            foreach (var r in pending.ToList())
            {
                Point pt;
                try { pt = r.TranslatePoint(new Point(0, 0), sv); } catch { continue; }
                // TranslatePoint throws when the row is not in the same visual tree as the viewer;
                // such rows are skipped here and left pending for a later scan or the safety
                // timer.
                if (pt.Y > sv.ViewportHeight - 24 && sv.ViewportHeight > 0) continue;  // not on screen yet
                pending.Remove(r);
                // i counts only rows revealed in this pass, so each batch staggers from zero: the
                // third row of a batch starts 110 ms in.
                r.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(380)) { BeginTime = TimeSpan.FromMilliseconds(i * 55) });
                Move(Tx(r).t, TranslateTransform.YProperty, 0, 460, i * 55);
                i++;
            }
        }
        // The first scan is queued at Loaded priority so layout has run and ViewportHeight and row
        // positions are real.
        sv.Loaded += (_, _) => sv.Dispatcher.BeginInvoke(scan, System.Windows.Threading.DispatcherPriority.Loaded);
        sv.ScrollChanged += (_, _) => scan();
        sv.SizeChanged += (_, _) => scan();
        var safety = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
        safety.Tick += (_, _) =>
        {
            safety.Stop();
            foreach (var r in pending.ToList())
            {
                // Clearing the animation first is required; otherwise the held animated value
                // would override the plain assignment and the row could stay faded or offset.
                r.BeginAnimation(UIElement.OpacityProperty, null); r.Opacity = 1;
                Tx(r).t.BeginAnimation(TranslateTransform.YProperty, null); Tx(r).t.Y = 0;
            }
            pending.Clear();
        };
        safety.Start();
    }
}
