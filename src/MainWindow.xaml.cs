/*
 * Drives the main window: it builds the effect cards, the preset list, the game library and the
 * settings page, and connects them to the game watcher, the filter engine and the overlay. When
 * the watcher reports a Player or Studio window, OnGameChanged picks it and can select the preset
 * mapped to its process, and StartFilter begins capture into the overlay. A 50 ms timer then keeps
 * the overlay on the game's frame bounds and restarts the filter when the size changes. Preset
 * edits go to a working copy, _current, and each change sends the engine a fresh clone. Global
 * hotkeys, registered once the window has a handle, toggle the filter, bring this window forward
 * and step through presets.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using RobloShaders.Engine;
using RobloShaders.Models;

namespace RobloShaders;

/// <summary>
/// Joins the parts: settings, presets and game library on the pages; the watcher, the engine and
/// the overlay for filtering; the global hotkeys.
/// </summary>
public partial class MainWindow : Window
{
    [DllImport("user32.dll")] static extern bool RegisterHotKey(IntPtr h, int id, uint mods, uint vk);
    [DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr h, int id);
    /// <summary>
    /// Track compares the process that owns the foreground window with the game's process and this
    /// program's own, and it hides the overlay while the game is minimized.
    /// </summary>
    [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
    [DllImport("user32.dll")] static extern bool IsIconic(IntPtr h);

    /// <summary>
    /// Settings, presets and the game library are loaded once when the window is built, and
    /// settings are written back as they change and again on close.
    /// </summary>
    readonly AppSettings _settings = AppSettings.Load();
    readonly PresetStore _store = new();
    readonly GameLibrary _library = GameLibrary.Load();
    readonly RobloxWatcher _watcher = new();
    /// <summary>
    /// One overlay lives as long as this window: the engine presents into its handle and Track
    /// moves it over the game.
    /// </summary>
    readonly OverlayWindow _overlay = new();
    // The overlay follows the game closely; the figures are read once a second.
    readonly DispatcherTimer _track = new() { Interval = TimeSpan.FromMilliseconds(50) }, _stats = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// This is read only once. When it is false no engine is made, and the Performance page says
    /// capture is unsupported.
    /// </summary>
    readonly bool _captureOk = WgcInterop.IsSupported;
    /// <summary>
    /// This stays null until EnsureEngine succeeds and becomes null again after DisposeEngine, so
    /// callers check it or call EnsureEngine first.
    /// </summary>
    FilterEngine? _engine;
    GameInfo? _game;                 // the window being filtered
    /// <summary>
    /// Track compares the current size with this one to tell when the filter must start again at a
    /// new size.
    /// </summary>
    OverlayWindow.RECT _bounds;      // its bounds when Start was last called
    /// <summary>
    /// _running is set only after the engine's Start succeeded for _game, _onTop follows the
    /// show-window hotkey, and _loadingCards is true while RefreshCards writes values into the
    /// sliders.
    /// </summary>
    bool _running, _filterOn = true, _onTop, _loadingCards;
    Preset? _selected;               // the store's instance, as listed
    Preset _current = new();         // the working copy the cards edit
    /// <summary>
    /// BuildCards adds one delegate per checkbox and slider, and invoking it copies _current into
    /// every control.
    /// </summary>
    Action? _refreshCards;

    public MainWindow()
    {
        InitializeComponent();
        Fx.Init(_settings.Animations, _settings.Sounds, _settings.SoundVolume);
        Fx.WindowIn(this);
        // A saved colour that doesn't parse only puts a message in the status line, and the accent
        // stays as the resources define it.
        ApplyAccent(_settings.AccentColor);

        // The pages follow the order of the buttons in NavPanel, so button i shows page i and
        // collapses the rest.
        var pages = new FrameworkElement[] { EffectsPage, GamesPage, PerfPage, SettingsPage };
        var nav = NavPanel.Children.OfType<Button>().ToArray();
        for (int i = 0; i < nav.Length; i++)
        {
            // Each pass gets a copy of i, because the lambda would otherwise capture the single
            // loop variable and see its final value.
            int k = i;
            Fx.NavButton(nav[i], i);
            nav[i].Click += (_, _) =>
            {
                for (int j = 0; j < pages.Length; j++)
                {
                    pages[j].Visibility = j == k ? Visibility.Visible : Visibility.Collapsed;
                    if (j == k) nav[j].SetResourceReference(ForegroundProperty, "Accent"); else nav[j].ClearValue(ForegroundProperty);
                }
                Fx.PageIn(PageHost);
            };
        }
        // The first page starts out visible, so its button starts out marked.
        nav[0].SetResourceReference(ForegroundProperty, "Accent");

        // BuildCards must run before Select, which calls RefreshCards and so needs the delegates
        // the cards register.
        BuildCards();
        ShowGames();
        ShowRobloxState();
        InitSettings();
        Fx.SmoothScroll(CardScroll); Fx.Reveal(CardScroll, CardPanel);
        Fx.SmoothScroll(GameScroll); Fx.Reveal(GameScroll, GamePanel);
        foreach (var card in SettingsPanel.Children.OfType<Border>()) Fx.Lift(card);
        Fx.SmoothScroll(SettingsPage); Fx.Reveal(SettingsPage, SettingsPanel);
        // An unknown last-preset name makes Find return null, and Select then falls back to the
        // first preset in the store.
        Select(Find(_settings.LastPreset));
        ShowFilterState();

        // Without capture support no engine is made. Otherwise it is made now only when it should
        // run with no game open, and in the other case on the first game OnGameChanged reports.
        if (!_captureOk) Status("Windows.Graphics.Capture is not supported on this system: filtering is unavailable.");
        else if (!_settings.ProcessOnlyWhenRobloxRunning) EnsureEngine();
        // The argument is discarded because OnGameChanged reads PlayerInfo and StudioInfo itself,
        // with Player first.
        _watcher.PlayerChanged += _ => OnGameChanged();
        _watcher.StudioChanged += _ => OnGameChanged();
        _track.Tick += (_, _) => Track();
        _stats.Tick += (_, _) => ShowStats();
        // Hotkeys and the message hook need the window handle, which exists from SourceInitialized
        // on.
        SourceInitialized += (_, _) => { HwndSource.FromHwnd(Hwnd).AddHook(HotkeyHook); RegisterHotkeys(); };
        // Watching and the timers begin only once the window is loaded, so the first ticks find
        // every control built.
        Loaded += (_, _) => { _watcher.Start(); _track.Start(); _stats.Start(); ShowStats(); };
        Closed += (_, _) =>
        {
            // The timers and the watcher stop first, so no tick or game change reaches the engine
            // while it is being disposed.
            _track.Stop(); _stats.Stop(); _watcher.Stop();
            for (int id = 1; id <= HotkeyNames.Length; id++) UnregisterHotKey(Hwnd, id);
            _engine?.Dispose(); _overlay.Dispose();
            _settings.Save();
        };
    }

    /// <summary>
    /// The handle is zero until the window's source is initialized, and the hotkey calls run only
    /// after that.
    /// </summary>
    IntPtr Hwnd => new WindowInteropHelper(this).Handle;
    void Status(string text) => StatusText.Text = text;
    static T Docked<T>(T e, Dock d) where T : UIElement { DockPanel.SetDock(e, d); return e; }
    /// <summary>
    /// Both the effect cards and the game cards use this, so each one gets the Card style and the
    /// lift effect.
    /// </summary>
    Border Card(UIElement child) { var c = new Border { Style = (Style)FindResource("Card"), Child = child }; Fx.Lift(c); return c; }

    /// <summary>
    /// It returns false and leaves the current accent in place when WPF can't parse hex as a
    /// colour, and Accent_Click then restores the text box.
    /// </summary>
    bool ApplyAccent(string hex)
    {
        try { Resources["Accent"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); return true; }
        catch { Status($"\"{hex}\" is not a colour: use #RRGGBB."); return false; }
    }

    // ---------------- filtering ----------------

    /// <summary>Creating the engine needs a D3D11 device and the shader file; without them filtering is
    /// reported unavailable and the rest of the program goes on.</summary>
    bool EnsureEngine()
    {
        // An existing engine is kept as it is, together with the settings already given to it.
        if (_engine != null) return true;
        if (!_captureOk) return false;
        try { _engine = new FilterEngine(); }
        catch (Exception e) { Status("Filter engine unavailable: " + e.Message); return false; }
        // Error is raised on the capture thread.
        _engine.Error += m => Dispatcher.BeginInvoke(() => Status("Filter: " + m));
        // A new engine takes the saved pacing, depth and quality settings and the current preset
        // before anything starts it.
        _engine.TargetFps = _settings.TargetFps;
        _engine.DepthMode = _settings.DepthMode;
        _engine.DepthFps = _settings.DepthFps;
        ApplyProfile();
        _engine.SetPreset(_current.Clone());
        _engine.SetEnabled(_filterOn);
        return true;
    }

    /// <summary>
    /// This also clears _running and hides the overlay, so Track won't show a window that nothing
    /// presents into.
    /// </summary>
    void DisposeEngine() { _engine?.Dispose(); _engine = null; _running = false; _overlay.Hide(); }

    /// <summary>
    /// This runs on every Player or Studio change, and a change that leaves the chosen game as it
    /// was keeps the filter going.
    /// </summary>
    void OnGameChanged()
    {
        ShowRobloxState();
        // Player wins over Studio when both are running.
        var g = _watcher.PlayerInfo ?? _watcher.StudioInfo;
        if (g == _game) return;
        // _game is cleared first, so Track hides the overlay until a new start succeeds.
        _game = null; _running = false;
        _engine?.Stop(); _overlay.Hide();
        // With no game left, the engine is disposed only under the "only while Roblox runs"
        // setting, and otherwise it waits for the next game.
        if (g == null) { if (_settings.ProcessOnlyWhenRobloxRunning) DisposeEngine(); return; }
        // The mapped preset is selected while _game is still null, so Select doesn't write the
        // mapping back for this game.
        if (_settings.AutoApplyOnLaunch && _settings.GameProfiles.TryGetValue(g.Process, out var name) && Find(name) is { } p) Select(p);
        _game = g;
        StartFilter();
    }

    void StartFilter()
    {
        // Having no game, no engine or no readable frame bounds leaves the filter stopped.
        if (_game == null || !EnsureEngine() || OverlayWindow.FrameBounds(_game.Hwnd) is not { } r) return;
        // This is kept so that Track can notice a resize.
        _bounds = r;
        // Width and height come from the same bounds: Left 100 and Right 1380 give a width of
        // 1280.
        try { _engine!.Start(_game.Hwnd, _overlay.Handle, r.Right - r.Left, r.Bottom - r.Top); _running = true; }
        catch (Exception e) { _running = false; Status("Could not capture the game window: " + e.Message); }
        // Track places or hides the overlay at once instead of waiting up to 50 ms for the timer.
        Track();
    }

    /// <summary>Keeps the overlay on the game's frame bounds; shown only while the filter is on, the game
    /// is not minimized and the game or this program is in the foreground.</summary>
    void Track()
    {
        if (_game == null || !_running || IsIconic(_game.Hwnd) || OverlayWindow.FrameBounds(_game.Hwnd) is not { } b) { _overlay.Hide(); return; }
        // A new size needs a new swap chain and capture pool.
        if (b.Right - b.Left != _bounds.Right - _bounds.Left || b.Bottom - b.Top != _bounds.Bottom - _bounds.Top) { StartFilter(); return; }
        // pid is the owner of the foreground window. Clicking into this program keeps the overlay
        // up, just as the game in front does.
        GetWindowThreadProcessId(GetForegroundWindow(), out uint pid);
        // ShowAt leaves the z-order alone while the overlay is already visible, so calling it on
        // each tick only moves and sizes it.
        if (_filterOn && (pid == _game.Pid || pid == Environment.ProcessId)) _overlay.ShowAt(b); else _overlay.Hide();
    }

    void ToggleFilter()
    {
        // _filterOn is kept even without an engine, and EnsureEngine passes it on to a new one.
        _filterOn = !_filterOn;
        Fx.Play(_filterOn ? "on" : "off");
        _engine?.SetEnabled(_filterOn);
        ShowFilterState();
        // Track shows or hides the overlay at once to match the new state.
        Track();
    }

    void ShowFilterState() => FilterButton.Content = _filterOn ? "Filter: ON" : "Filter: OFF";
    void Filter_Click(object s, RoutedEventArgs e) => ToggleFilter();

    void ApplyProfile()
    {
        // Low maps to 1 and Mid to 2, while High, Auto or any other name maps to 3. Under Auto,
        // ShowStats then moves the cap once a second.
        if (_engine != null) _engine.QualityCap = _settings.PerformanceProfile switch { "Low" => 1, "Mid" => 2, _ => 3 };
    }

    void ShowStats()
    {
        if (_engine == null) { PerfText.Text = _captureOk ? "The filter engine is not running: no Roblox window yet." : "Capture is not supported on this system."; return; }
        var m = _engine.Metrics.Read();
        // Auto: one quality step a tick, down while the render time is over the frame budget, up while under half of it.
        double budget = 1000.0 / _settings.TargetFps;
        if (_settings.PerformanceProfile == "Auto")
            _engine.QualityCap = m.CpuMs > budget ? Math.Max(1, _engine.QualityCap - 1) : m.CpuMs < budget / 2 ? Math.Min(3, _engine.QualityCap + 1) : _engine.QualityCap;
        PerfText.Text =
            $"Game            {(_game == null ? "none" : $"{_game.Process} ({_game.Title})")}\n" +
            $"Capture fps     {m.CaptureFps:0}\nOverlay fps     {m.OverlayFps:0}\n" +
            $"Avg frame       {m.AvgFrameMs:0.0} ms\n1% low          {m.Low1PctFps:0} fps\nSpikes          {m.Spikes}\n" +
            $"Render          {m.CpuMs:0.00} ms (last {_engine.LastFrameMs:0.00} ms, budget {budget:0.0} ms)\n" +
            $"Latency         {m.LatencyMs:0.0} ms\n" +
            $"Frames          {m.Captured} captured, {m.Presented} presented, {m.DroppedStale} stale, {m.DroppedCap} over cap\n" +
            $"Pacing          {(_engine.MinUpdateIntervalSupported ? "system update interval" : "timer")} at {_settings.TargetFps} fps\n" +
            $"Quality         {(_engine.QualityCap switch { 1 => "Low (bloom, glow, rim, tilt-shift off)", 2 => "Mid (tilt-shift off)", _ => "High" })}, profile {_settings.PerformanceProfile}\n" +
            $"Depth           {_engine.DepthStatus}";
    }

    // ---------------- hotkeys ----------------

    static readonly string[] HotkeyNames = { "Filter on / off", "Show window over game", "Next preset", "Previous preset" };

    /// <summary>"Ctrl+Alt+F9": modifiers Ctrl/Alt/Shift/Win joined by '+', then a key name.</summary>
    static bool TryParseHotkey(string text, out uint mods, out uint vk)
    {
        // Both outputs are zero on every false return.
        mods = vk = 0;
        // Empty pieces are dropped, so "Ctrl++F9" reads as Ctrl+F9, and a lone "+" gives no parts
        // and fails.
        var parts = text.Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        // The last piece is the key, matched case-insensitively to a WPF Key name: "Ctrl+Alt+F9"
        // gives key F9 with Ctrl and Alt in front.
        if (parts.Length == 0 || !Enum.TryParse(parts[^1], true, out Key key) || key == Key.None) return false;
        foreach (var m in parts[..^1])
        {
            // These are the Win32 modifier bits (Alt 1, Ctrl 2, Shift 4, Win 8), so Ctrl+Alt gives
            // 3. Any other word before the key fails the whole text.
            uint bit = m.ToLowerInvariant() switch { "ctrl" or "control" => 2u, "alt" => 1u, "shift" => 4u, "win" => 8u, _ => 0u };
            if (bit == 0) return false;
            mods |= bit;
        }
        // A key that has no virtual-key code fails as well.
        vk = (uint)KeyInterop.VirtualKeyFromKey(key);
        return vk != 0;
    }

    /// <summary>
    /// Ids 1 to 4 follow the order of HotkeyNames and the switch in HotkeyHook. Each id is
    /// unregistered first, so applying new keys replaces the old ones, and a key that fails is left
    /// unregistered and named in the status line.
    /// </summary>
    void RegisterHotkeys()
    {
        var keys = new[] { _settings.ToggleHotkey, _settings.OverlayHotkey, _settings.NextPresetHotkey, _settings.PrevPresetHotkey };
        var bad = new List<string>();
        for (int i = 0; i < keys.Length; i++)
        {
            UnregisterHotKey(Hwnd, i + 1);
            // MOD_NOREPEAT: holding the key down fires once.
            if (!TryParseHotkey(keys[i], out uint mods, out uint vk) || !RegisterHotKey(Hwnd, i + 1, mods | 0x4000, vk))
                bad.Add($"{HotkeyNames[i]} \"{keys[i]}\"");
        }
        if (bad.Count > 0) Status("Hotkey not registered (unknown key or taken by another program): " + string.Join(", ", bad));
    }

    IntPtr HotkeyHook(IntPtr h, int msg, IntPtr w, IntPtr l, ref bool handled)
    {
        if (msg != 0x0312) return IntPtr.Zero;   // WM_HOTKEY
        handled = true;
        // w carries the id that was given to RegisterHotKey.
        switch ((int)w)
        {
            case 1: ToggleFilter(); break;
            case 2: ToggleOnTop(); break;
            case 3: Cycle(1); break;
            case 4: Cycle(-1); break;
        }
        return IntPtr.Zero;
    }

    /// <summary>Shows this window over the game, topmost while shown, or hides it again.</summary>
    void ToggleOnTop()
    {
        // Presses alternate between showing this window topmost and hiding it, and the first press
        // after start shows it.
        _onTop = !_onTop;
        Topmost = _onTop;
        if (!_onTop) { Hide(); return; }
        Show();
        // A minimized window is restored so that Activate can bring it in front of the game.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    void Cycle(int step)
    {
        var all = _store.All;
        if (all.Count == 0) return;
        // A selection that is no longer in the list counts as index 0.
        int i = _selected == null ? 0 : Math.Max(all.IndexOf(_selected), 0);
        // The double modulo keeps the index in range for negative steps: index 0, step -1 and 3
        // presets give ((-1 % 3) + 3) % 3 = 2, the last one.
        Select(all[((i + step) % all.Count + all.Count) % all.Count]);
    }

    // ---------------- effects and presets ----------------

    /// <summary>By name a user copy wins over the built-in of the same name.</summary>
    Preset? Find(string name) => _store.All.Where(p => p.Name == name).OrderBy(p => p.IsBuiltIn).FirstOrDefault();

    /// <summary>Makes p current: the cards edit a copy, so a built-in stays as shipped until saved and
    /// Reset can take its values back from it.</summary>
    void Select(Preset? p)
    {
        // A null p falls back to the first preset, and with an empty store the cards show a new
        // default Preset.
        p ??= _store.All.FirstOrDefault();
        _selected = p;
        _current = p?.Clone() ?? new Preset();
        // This is set explicitly so that DeletePreset can refuse to delete the working copy of a
        // built-in.
        _current.IsBuiltIn = p?.IsBuiltIn == true;
        // The list is bound again and refreshed because the callers' Save, Rename, Import or
        // Delete may have changed the store's contents or names.
        PresetList.ItemsSource = _store.All;
        PresetList.Items.Refresh();
        PresetList.SelectedItem = p;
        PresetName.Text = _current.Name;
        if (p != null)
        {
            _settings.LastPreset = p.Name;
            // Remembers this preset for the game being filtered, and auto-apply reads this mapping
            // on the process's next launch.
            if (_game != null) _settings.GameProfiles[_game.Process] = p.Name;
            _settings.Save();
        }
        RefreshCards();
        _engine?.SetPreset(_current.Clone());
    }

    /// <summary>Shows _current on the cards; the sliders' change handlers skip what this sets.</summary>
    void RefreshCards() { _loadingCards = true; _refreshCards?.Invoke(); _loadingCards = false; }

    // The engine renders on the capture thread, so it gets its own copy of every change.
    void Edit(Action change) { change(); _engine?.SetPreset(_current.Clone()); }

    /// <summary>
    /// Builds one card per schema group, holding an On checkbox, a slider per parameter and a Reset
    /// button. Each control adds a delegate to _refreshCards that reads its value from _current, so
    /// the cards hold no state of their own.
    /// </summary>
    void BuildCards()
    {
        foreach (var g in FilterSchema.Groups)
        {
            var panel = new StackPanel();
            var on = new CheckBox { Content = "On", VerticalAlignment = VerticalAlignment.Center };
            // Click fires only on user input and not when RefreshCards sets IsChecked, so showing
            // a preset doesn't call Edit.
            on.Click += (_, _) => Edit(() => _current.SetEnabled(g.Key, on.IsChecked == true));
            _refreshCards += () => on.IsChecked = _current.Enabled(g.Key);
            panel.Children.Add(new DockPanel { Children = { Docked(on, Dock.Right), new TextBlock { Text = g.Title, Style = (Style)FindResource("Head") } } });
            if (g.Hint != "") panel.Children.Add(new TextBlock { Text = g.Hint, Opacity = .65, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) });
            foreach (var prm in g.Params)
            {
                var value = new TextBlock { Width = 52, TextAlignment = TextAlignment.Right };
                // The steps are a hundredth and a tenth of the range, so a range of 0 to 2 gives
                // 0.02 and 0.2.
                var slider = new Slider { Minimum = prm.Min, Maximum = prm.Max, SmallChange = (prm.Max - prm.Min) / 100, LargeChange = (prm.Max - prm.Min) / 10 };
                slider.ValueChanged += (_, e) =>
                {
                    value.Text = e.NewValue.ToString("0.00");
                    // This is skipped while RefreshCards sets the value, so showing a preset isn't
                    // taken as an edit, but the label updates either way.
                    if (!_loadingCards) Edit(() => _current.Set(g.Key, prm.Key, (float)e.NewValue));
                };
                _refreshCards += () => { slider.Value = _current.Get(g.Key, prm.Key, prm.Default); value.Text = slider.Value.ToString("0.00"); };
                panel.Children.Add(new DockPanel { Margin = new Thickness(0, 2, 0, 2), Children = { Docked(new TextBlock { Text = prm.Label, Width = 130 }, Dock.Left), Docked(value, Dock.Right), slider } });
            }
            var reset = new Button { Content = "Reset", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
            // From the built-in preset of this name; a preset of the user's own resets to the schema defaults.
            reset.Click += (_, _) =>
            {
                Edit(() => _current.ResetGroup(g.Key, _store.All.FirstOrDefault(x => x.IsBuiltIn && x.Name == _current.Name) ?? new Preset()));
                // Edit changes only _current and the engine, so the cards are redrawn afterwards.
                RefreshCards();
            };
            panel.Children.Add(reset);
            CardPanel.Children.Add(Card(panel));
        }
    }

    void PresetList_SelectionChanged(object s, SelectionChangedEventArgs e)
    {
        // The p != _selected check stops a second Select, because Select sets SelectedItem itself.
        if (PresetList.SelectedItem is Preset p && p != _selected) Select(p);
    }

    string? TypedName()
    {
        var name = PresetName.Text.Trim();
        if (name == "") Status("Type a name for the preset first.");
        // A blank or whitespace name returns null after the message, so the caller does nothing.
        return name == "" ? null : name;
    }

    /// <summary>
    /// Select shows whatever preset the store returns, and the status then names that new working
    /// copy.
    /// </summary>
    void SavePreset_Click(object s, RoutedEventArgs e) { Select(_store.Save(_current)); Status($"Saved \"{_current.Name}\"."); }
    void DuplicatePreset_Click(object s, RoutedEventArgs e) { if (TypedName() is { } n) Select(_store.Duplicate(_current, n)); }
    void RenamePreset_Click(object s, RoutedEventArgs e) { if (TypedName() is { } n) Select(_store.Rename(_current, n)); }

    void DeletePreset_Click(object s, RoutedEventArgs e)
    {
        if (_current.IsBuiltIn) { Status("Built-in presets can't be deleted."); return; }
        _store.Delete(_current);
        // A deleted user copy uncovers the built-in of that name, if there is one.
        Select(Find(_current.Name));
    }

    void ImportPreset_Click(object s, RoutedEventArgs e)
    {
        var d = new OpenFileDialog { Filter = "Preset (*.json)|*.json" };
        if (d.ShowDialog(this) != true) return;
        try { Select(_store.Import(d.FileName)); Status($"Imported \"{_current.Name}\"."); }
        catch (Exception ex) { Status("Not a preset file: " + ex.Message); }
    }

    void ExportPreset_Click(object s, RoutedEventArgs e)
    {
        var d = new SaveFileDialog { Filter = "Preset (*.json)|*.json", FileName = _current.Name + ".json" };
        if (d.ShowDialog(this) != true) return;
        _store.Export(_current, d.FileName);
        Status("Exported to " + d.FileName);
    }

    /// <summary>
    /// Selecting by the current name again reloads the cards from the restored built-in, or from a
    /// user copy of that name, which Find prefers.
    /// </summary>
    void RestorePresets_Click(object s, RoutedEventArgs e) { _store.RestoreDefaults(); Select(Find(_current.Name)); Status("Built-in presets restored."); }

    // ---------------- games ----------------

    void ShowGames()
    {
        // The whole list is rebuilt on every library change. Favourites come first, since the
        // descending order puts true before false.
        GamePanel.Children.Clear();
        foreach (var g in _library.Items.OrderByDescending(x => x.Favorite).ToList())
        {
            var fav = new CheckBox { Content = "Favourite", IsChecked = g.Favorite };
            // This saves at once and rebuilds, so the game moves into or out of the favourites at
            // the top.
            fav.Click += (_, _) => { g.Favorite = fav.IsChecked == true; _library.Save(); ShowGames(); };
            var notes = new TextBox { Text = g.Notes, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 44, Margin = new Thickness(0, 6, 0, 6) };
            // Notes are saved on every text change.
            notes.TextChanged += (_, _) => { g.Notes = notes.Text; _library.Save(); };
            Button Act(string text, Action a) { var b = new Button { Content = text }; b.Click += (_, _) => a(); return b; }
            GamePanel.Children.Add(Card(new StackPanel
            {
                Children =
                {
                    new DockPanel { Children = { Docked(fav, Dock.Right), new TextBlock { Text = g.Name, Style = (Style)FindResource("Head") } } },
                    new TextBlock { Text = $"Place {g.PlaceId} · {g.Url}" + (g.LastPlayed is { } t ? $" · last played {t.ToLocalTime():g}" : ""), Opacity = .65 },
                    notes,
                    new WrapPanel { Children = { Act("Play", () => Play(g)), Act("Open page", () => RobloxLauncher.OpenPage(g.PlaceId)), Act("Remove", () => { _library.Remove(g); ShowGames(); }) } },
                }
            }));
        }
    }

    void Play(GameEntry g)
    {
        // LaunchExperience returns an error text or null, and on an error nothing is recorded.
        if (RobloxLauncher.LaunchExperience(g.PlaceId) is { } error) { Status(error); return; }
        // This is stored in UTC and shown on the card in local time.
        g.LastPlayed = DateTime.UtcNow;
        _library.Save();
        ShowGames();
        Status($"Starting {g.Name}…");
    }

    void AddGame_Click(object s, RoutedEventArgs e)
    {
        // Add returns null for input that is neither a place id nor a game link, and the boxes
        // then keep their text.
        if (_library.Add(GameInput.Text, GameName.Text) is not { } g) { Status("Not a place id or Roblox game link."); return; }
        GameInput.Clear(); GameName.Clear();
        ShowGames();
        Status($"Added {g.Name}.");
    }

    /// <summary>
    /// The launchers return an error text, or null when the start went ahead.
    /// </summary>
    void LaunchPlayer_Click(object s, RoutedEventArgs e) => Status(RobloxLauncher.LaunchPlayer() ?? "Starting Roblox Player…");
    void LaunchStudio_Click(object s, RoutedEventArgs e) => Status(RobloxLauncher.LaunchStudio() ?? "Starting Roblox Studio…");

    void ShowRobloxState()
    {
        static string State(bool installed, GameInfo? running) => (installed ? "installed" : "not installed") + (running != null ? ", running" : "");
        RobloxState.Text = $"Player: {State(RobloxLauncher.PlayerInstalled, _watcher.PlayerInfo)}  ·  Studio: {State(RobloxLauncher.StudioInstalled, _watcher.StudioInfo)}";
    }

    // ---------------- settings ----------------

    void InitSettings()
    {
        var s = _settings;
        AccentBox.Text = s.AccentColor;
        AnimBox.IsChecked = s.Animations; SoundBox.IsChecked = s.Sounds; VolumeSlider.Value = s.SoundVolume;
        OnlyRobloxBox.IsChecked = s.ProcessOnlyWhenRobloxRunning; AutoApplyBox.IsChecked = s.AutoApplyOnLaunch;
        // A saved rate missing from the list is added and sorted in so the box can select it, so
        // 100 lands between 90 and 120.
        FpsBox.ItemsSource = new[] { 30, 60, 75, 90, 120, 144, 165, 240 }.Append(s.TargetFps).Distinct().Order().ToList();
        FpsBox.SelectedItem = s.TargetFps;
        ProfileBox.ItemsSource = new[] { "Auto", "Low", "Mid", "High" };
        ProfileBox.SelectedItem = s.PerformanceProfile;
        DepthBox.IsChecked = s.DepthMode; DepthFpsSlider.Value = s.DepthFps;
        DepthFpsLabel.Text = $"Depth updates per second: {s.DepthFps}";
        ToggleKey.Text = s.ToggleHotkey; OverlayKey.Text = s.OverlayHotkey; NextKey.Text = s.NextPresetHotkey; PrevKey.Text = s.PrevPresetHotkey;

        // Handlers are attached after the values above, so loading them saves nothing.
        void SaveFx()
        {
            s.Animations = AnimBox.IsChecked == true; s.Sounds = SoundBox.IsChecked == true; s.SoundVolume = VolumeSlider.Value;
            Fx.Init(s.Animations, s.Sounds, s.SoundVolume);
            s.Save();
        }
        AnimBox.Click += (_, _) => SaveFx();
        SoundBox.Click += (_, _) => SaveFx();
        VolumeSlider.ValueChanged += (_, _) => SaveFx();
        OnlyRobloxBox.Click += (_, _) =>
        {
            s.ProcessOnlyWhenRobloxRunning = OnlyRobloxBox.IsChecked == true; s.Save();
            // Turning the option off creates the engine now. Turning it on with no game disposes
            // the engine, and with a game the engine stays until that game goes.
            if (!s.ProcessOnlyWhenRobloxRunning) EnsureEngine(); else if (_game == null) DisposeEngine();
        };
        AutoApplyBox.Click += (_, _) => { s.AutoApplyOnLaunch = AutoApplyBox.IsChecked == true; s.Save(); };
        FpsBox.SelectionChanged += (_, _) =>
        {
            s.TargetFps = (int)FpsBox.SelectedItem; s.Save();
            if (_engine == null) return;
            // The capture interval is fixed when Start runs, so a running filter starts again.
            _engine.TargetFps = s.TargetFps;
            if (_running) StartFilter();
        };
        // ApplyProfile sets the cap at once, and Auto starts at High, from which ShowStats moves
        // it.
        ProfileBox.SelectionChanged += (_, _) => { s.PerformanceProfile = (string)ProfileBox.SelectedItem; s.Save(); ApplyProfile(); };
        DepthBox.Click += (_, _) => { s.DepthMode = DepthBox.IsChecked == true; s.Save(); if (_engine != null) _engine.DepthMode = s.DepthMode; };
        DepthFpsSlider.ValueChanged += (_, _) =>
        {
            // The cast cuts the slider value to a whole number of updates per second.
            s.DepthFps = (int)DepthFpsSlider.Value; s.Save();
            DepthFpsLabel.Text = $"Depth updates per second: {s.DepthFps}";
            if (_engine != null) _engine.DepthFps = s.DepthFps;
        };
    }

    void Accent_Click(object s, RoutedEventArgs e)
    {
        var hex = AccentBox.Text.Trim();
        if (ApplyAccent(hex)) { _settings.AccentColor = hex; _settings.Save(); }
        else AccentBox.Text = _settings.AccentColor;
    }

    void Hotkeys_Click(object s, RoutedEventArgs e)
    {
        _settings.ToggleHotkey = ToggleKey.Text.Trim(); _settings.OverlayHotkey = OverlayKey.Text.Trim();
        _settings.NextPresetHotkey = NextKey.Text.Trim(); _settings.PrevPresetHotkey = PrevKey.Text.Trim();
        _settings.Save();
        // The status is set before RegisterHotkeys, so a failed registration replaces this message
        // with the keys that failed.
        Status("Hotkeys applied.");
        RegisterHotkeys();
    }
}
