/*
 * Builds and drives the launcher's main window. The constructor fixes the window size to fit the
 * work area and fills the navigation rail from the pages table, and checking a rail button
 * navigates to that page. CaptureLiveAsync is the self-check: it walks every page, records each
 * assertion through Check, saves screenshots at 1672x941 and 1366x768 through SaveCapture, and
 * writes a pass/fail text file next to an HTML report. CaptureConsoleAsync adds log-follow and
 * toggle checks to that walk. The small builders below produce the element trees that pages are
 * made of, and Input writes every edit straight into the shared session values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using AlroMex.ValheimLauncher.Core;
using AlroMex.ValheimLauncher.Models;

namespace AlroMex.ValheimLauncher;

public partial class MainWindow
{
    /// <summary>
    /// Session whose Values every Input writes into on each keystroke; its Running and Players also
    /// feed OnlinePlayers.
    /// </summary>
    private readonly MockSession state = new();
    /// <summary>
    /// Maps a page key to its rail button, filled once in the constructor; Dictionary.Add throws if
    /// two pages share a key.
    /// </summary>
    private readonly Dictionary<string, RadioButton> navigation = new();
    /// <summary>
    /// The Tick handler hides the toast and stops the timer, so each start hides the toast once,
    /// four seconds later.
    /// </summary>
    private readonly DispatcherTimer toastTimer = new() { Interval = TimeSpan.FromSeconds(4) };
    private string page = "dashboard";
    private IInputElement? priorFocus;
    /// <summary>
    /// Each entry holds the page key, the title used for both PageTitle and the rail label, a glyph
    /// drawn in the icon font, and a Pro flag. The flag adds the PRO chip and makes the self-check
    /// expect a locked page. The array order sets both the rail order and the capture order.
    /// </summary>
    private readonly (string Key, string Title, string Tag, bool Pro)[] pages =
    [("dashboard", "기본 대시보드", "\uE80F", false), ("install", "설치 · 업데이트", "\uE896", false), ("settings", "서버 설정", "\uE713", false), ("console", "콘솔 · 진단", "\uE756", false),
        ("modifiers", "월드 · 배율 설정", "\uE9E9", true), ("worlds", "프로필 · 월드 관리", "\uE8B7", true),
        ("players", "플레이어 관리", "\uE716", true), ("mods", "모드 관리", "\uEA86", true), ("backups", "백업 · 복원", "\uE74E", true),
        ("automation", "예약 · 자동화", "\uE787", true), ("discord", "디스코드 연동", "\uE8F2", true)];
    private bool followLiveLogs = true;
    private bool advancedWorldExpanded = true;
    private const string BepInExDownloadUrl = "https://thunderstore.io/c/valheim/p/denikson/BepInExPack_Valheim/";
    private LauncherRuntime? runtime;
    private readonly List<Action> liveBindings = [];
    private readonly DispatcherTimer liveTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private bool closingAllowed;
    private bool closingBusy;
    private const string MembershipJoinUrl = "https://membership.example/join";
    private const string ProCodePostUrl = "https://community.example/post/pro-code";

    /// <summary>
    /// Every state change is followed by RefreshLiveAndStabilizeAsync before its Check, so the scroll offsets and
    /// extents being read reflect the finished layout. The steps build on each other and must keep
    /// this order.
    /// </summary>
    private async Task CaptureConsoleAsync(string directory, List<string> checks)
    {
        Navigate("console");
        UpdateLayout();
        Check(FollowLogs().IsChecked == true, "Console follows latest logs by default on a fresh profile", checks);
        // 140 lines are enough to overflow the console viewport, which is what the ExtentHeight >
        // ViewportHeight part of the next check needs.
        for (var i = 0; i < 140; i++) R.Server.AddLog("INSTALL", $"설치 진행 확인 {i:000} · 한국어 출력");
        await RefreshLiveAndStabilizeAsync();
        Check(LogOutput().ExtentHeight > LogOutput().ViewportHeight && AtLogBottom(), "Console scrolls to the latest line after layout", checks);
        R.Server.AddLog("INSTALL", "설치 확인 완료 · 최신 로그");
        await RefreshLiveAndStabilizeAsync();
        Check(AtLogBottom() && LogOutput().Text.EndsWith("설치 확인 완료 · 최신 로그"), "Incoming Korean log remains visible at the bottom", checks);
        SaveCapture(Path.Combine(directory, "console-follow.png"), 1366, 768);
        // With follow off and the view scrolled to the top, a new log must leave VerticalOffset
        // under one pixel, which means the reader's position stays at the top.
        FollowLogs().IsChecked = false;
        LogOutput().ScrollToHome();
        await RefreshLiveAndStabilizeAsync();
        R.Server.AddLog("INSTALL", "자동 추적 일시 중지 확인");
        await RefreshLiveAndStabilizeAsync();
        Check(LogOutput().VerticalOffset < 1, "Disabling follow preserves reading position when logs arrive", checks);
        FollowLogs().IsChecked = true;
        await RefreshLiveAndStabilizeAsync();
        Check(AtLogBottom(), "Enabling follow immediately returns to the newest log", checks);
        // Leaving the console, reloading the draft and coming back reproduces a profile reload;
        // follow must still be on afterwards.
        Navigate("dashboard");
        LoadDraft();
        Navigate("console");
        await RefreshLiveAndStabilizeAsync();
        Check(FollowLogs().IsChecked == true && AtLogBottom(), "Profile reload and console reopening keep automatic follow enabled", checks);
        Navigate("dashboard");
        await RefreshLiveAndStabilizeAsync();
        Check(LogOutput().Text.Contains("한국어 출력") && AtLogBottom(), "Dashboard terminal shares live logs and follows the newest line", checks);
        // No join code exists yet, so the dashboard's copy button must be disabled.
        Check(!Descendants<Button>(PageHost).Single(b => AutomationProperties.GetAutomationId(b) == "dashboard-copy-code").IsEnabled, "Dashboard invite copy is disabled before a real join code", checks);
        Check(PageScroller.ScrollableHeight < 1, "Integrated dashboard and live terminal fit the fixed window", checks);
        Toast.Visibility = Visibility.Collapsed;
        var follow = FollowLogs();
        // Focus is first moved to the console so the toggle starts unfocused, and the thumb's
        // resting position is measured relative to its track before the toggle takes focus.
        LogOutput().Focus();
        await RefreshLiveAndStabilizeAsync();
        var thumb = (System.Windows.Shapes.Ellipse)follow.Template.FindName("Thumb", follow);
        var track = (Border)follow.Template.FindName("Track", follow);
        var initialPosition = thumb.TranslatePoint(default, track);
        follow.Focus();
        await RefreshLiveAndStabilizeAsync();
        Check(follow.IsKeyboardFocused && thumb.ActualWidth == 16 && thumb.ActualHeight == 16 && thumb.TranslatePoint(default, track) == initialPosition, "Focused toggle keeps thumb size and position unchanged", checks);
        SaveCapture(Path.Combine(directory, "toggle-focused-on.png"), 1366, 768);
        follow.IsChecked = false;
        await RefreshLiveAndStabilizeAsync();
        var offPosition = thumb.TranslatePoint(default, track);
        // A 16x16 thumb at offset (3,3) means the OFF thumb stays round and sits 3 pixels inside
        // the track's top-left corner.
        Check(thumb.ActualWidth == 16 && thumb.ActualHeight == 16 && offPosition.X == 3 && offPosition.Y == 3, "Focused OFF toggle keeps a round thumb inside the track", checks);
        SaveCapture(Path.Combine(directory, "toggle-focused-off.png"), 1366, 768);
        follow.IsChecked = true;
        LogOutput().Focus();
        await RefreshLiveAndStabilizeAsync();
        SaveCapture(Path.Combine(directory, "dashboard-terminal.png"), 1672, 941);
        SaveCapture(Path.Combine(directory, "dashboard-terminal-1366x768.png"), 1366, 768);
        // Clears the test lines so they do not appear in later captures.
        R.Server.ClearLogs();
        await RefreshLiveAndStabilizeAsync();
    }

    /// <summary>
    /// Runs the whole live self-check against the real runtime and then shuts it down. Only a
    /// render failure aborts the run; every other result is collected through Check and written to
    /// verification.txt. The run ends by setting closingAllowed.
    /// </summary>
    public async Task CaptureLiveAsync(string directory)
    {
        directory = Path.GetFullPath(directory);
        Directory.CreateDirectory(directory);
        // Waiting for ApplicationIdle lets pending layout and bindings settle before the
        // fresh-install checks read state.
        await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        var checks = new List<string>();
        Check(!R.Server.Running && R.Server.Snapshot.JoinCode is null && !R.Server.Snapshot.Players.HasValue, "Fresh installation has no fake server, code or player count", checks);
        Check(R.Profile.Flag("crossplay", false), "Live default is crossplay code connection", checks);
        Check(!R.LicenseActive && EditionLabel.Text == "BASIC" && ProActivationTitleText.Text == "PRO 기능 비활성화", "No code starts with BASIC and an inactive PRO header", checks);
        // Image sources are bare file names, so index.html must sit in the same directory as the
        // PNGs it shows.
        var html = new System.Text.StringBuilder(@"<!doctype html><meta charset='utf-8'><title>TalsaNex 실제 기능 화면</title><style>body{background:#152b2e;color:#e9e5d7;font:15px system-ui;margin:40px}img{max-width:100%;border:1px solid #a58a55;border-radius:8px}section{margin:36px 0}a{color:#d1b17c}</style><h1>TalsaNex 1.0</h1><p>실제 WPF 앱의 첫 실행 상태. 서버·월드의 샘플 데이터가 없습니다.</p>");
        foreach (var item in pages)
        {
            // Setting IsChecked raises the button's Checked handler, which calls Navigate; the
            // page is not loaded directly here.
            navigation[item.Key].IsChecked = true;
            UpdateLayout();
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            Check(PageHost.Content is not null && PageTitle.Text == item.Title, $"{item.Key} live page rendered", checks);
            var labels = Descendants<TextBlock>(PageHost).Select(t => t.Text).ToArray();
            Check(!labels.Any(t => t.Contains("목업") || t.Contains("DEMO") || t.Contains("예정")), $"{item.Key} has no mock placeholders", checks);
            // A locked PRO page must show the unlock message and contain no text box, combo box or
            // check box, and the page action bar must be empty.
            if (item.Pro)
            {
                Check(labels.Contains("PRO 인증 후 사용할 수 있습니다")
                    && !Descendants<TextBox>(PageHost).Any()
                    && !Descendants<ComboBox>(PageHost).Any()
                    && !Descendants<CheckBox>(PageHost).Any()
                    && PageActions.Children.Count == 0,
                    $"{item.Key} is locked with no editable PRO controls", checks);
            }
            if (item.Key == "settings") Check(labels.Contains("접속 방식 · 진단") && Descendants<CheckBox>(PageHost).Any(c => AutomationProperties.GetAutomationId(c) == "toggle-crossplay") && Descendants<TextBox>(PageHost).Count(t => AutomationProperties.GetAutomationId(t) == "field-port") == 1, "Connection settings are available in server settings with one port field", checks);
            if (item.Key == "dashboard")
            {
                SaveCapture(Path.Combine(directory, "dashboard-layout.png"), 1672, 941);
                Check(PageScroller.ScrollableHeight < 1, $"Live dashboard actions fit without scrolling (overflow {PageScroller.ScrollableHeight})", checks);
            }
            // A Border page with fewer than three text blocks counts as a failed render. This
            // throws instead of recording a check, so the run stops before any report is written.
            if (PageHost.Content is Border && labels.Length < 3) throw new InvalidOperationException($"{item.Key} failed to render content: {string.Join(" | ", labels)}");
            SaveCapture(Path.Combine(directory, $"{item.Key}-1672x941.png"), 1672, 941);
            SaveCapture(Path.Combine(directory, $"{item.Key}-1366x768.png"), 1366, 768);
            html.Append($"<section><h2>{item.Title}</h2><img src='{item.Key}-1672x941.png' alt='{item.Title}'>");
            // Pages taller than the window get one extra capture scrolled to the bottom; the
            // 2-pixel threshold ignores rounding overflow.
            if (PageScroller.ScrollableHeight > 2)
            {
                PageScroller.ScrollToBottom();
                UpdateLayout();
                SaveCapture(Path.Combine(directory, $"{item.Key}-bottom.png"), 1672, 941);
                html.Append($"<details><summary>하단</summary><img src='{item.Key}-bottom.png'></details>");
            }
            html.Append("</section>");
        }
        Navigate("dashboard"); UpdateLayout();
        // Round trip: type a name into the dashboard field, save, then reload the store from disk
        // and compare the stored value.
        Descendants<TextBox>(PageHost).Single(t => AutomationProperties.GetAutomationId(t) == "field-name").Text = "UI persistence QA";
        await SaveLiveAsync();
        Check(R.Store.Load().Active.Get("name", "") == "UI persistence QA", "Dashboard settings input persists across disk reload", checks);
        // Restores the profile name and reloads the draft so later captures show the normal name.
        R.Profile.Values["name"] = "TalsaNex"; R.Save(); LoadDraft();
        Navigate("dashboard");
        // The join dialog is opened before any join code exists, so all of its buttons must be
        // disabled.
        await JoinLiveAsync();
        UpdateLayout();
        Check(!Descendants<Button>(ModalBody).Any(b => b.IsEnabled), "Invite copying is disabled before a real join code", checks);
        SaveCapture(Path.Combine(directory, "join-pending.png"), 1672, 941);
        HideDialog();
        await CommandLive();
        UpdateLayout(); SaveCapture(Path.Combine(directory, "launch-arguments.png"), 1672, 941);
        HideDialog();
        await CaptureConsoleAsync(directory, checks);
        CaptureServerStatus(directory, checks);
        html.Append("<section><h2>서버 상태 · 격리된 UI 검증</h2><img src='status-running.png'><img src='status-installing.png'><img src='status-stopped.png'><img src='status-error.png'></section>");
        CaptureWorldOptions(directory, checks);
        await CaptureServerEditGuardsAsync(directory, checks);
        CaptureModManagement(directory, checks);
        html.Append("<section><h2>월드 설정 · 격리된 UI 검증</h2><p>인증 상태를 변경하지 않고 편집 화면과 입력 이벤트만 검증합니다.</p><img src='world-options.png'><img src='world-options-advanced.png'><img src='world-options-advanced-bottom.png'></section>");
        File.WriteAllLines(Path.Combine(directory, "verification.txt"), checks);
        await File.WriteAllTextAsync(Path.Combine(directory, "index.html"), html.ToString());
        // Disposes the runtime and stops the live timer before allowing the window to close.
        await R.DisposeAsync(); liveTimer.Stop(); closingAllowed = true;
    }

    /// <summary>
    /// Counts only when the server is running, and excludes players whose role is "차단". For
    /// example, a running server with three online players, one of them "차단", gives 2; a stopped
    /// server always gives 0.
    /// </summary>
    private int OnlinePlayers => state.Running ? state.Players.Count(p => p.Online && p.Role != "차단") : 0;

    /// <summary>
    /// In review mode InitializeLive is skipped, so no live runtime is created.
    /// </summary>
    public MainWindow(bool reviewMode = false, string? dataRoot = null)
    {
        InitializeComponent();
        if (!reviewMode) InitializeLive(dataRoot);
        // The review session is the sample demo: installed and running, so it shows the join code.
        if (reviewMode) { state.Installed = true; state.Running = true; }
        UpdateProHeader(false);
        var workArea = SystemParameters.WorkArea;
        // The scale is capped at 1, so the window never grows beyond DesignRoot. If DesignRoot
        // were 1672x941 and the work area 1366x728, the scale would be min(1, 1334/1672, 696/941)
        // ≈ 0.74. Setting Min, Max and the size to the same values fixes the window size.
        var effectiveScale = Math.Min(1, Math.Min((workArea.Width - 32) / DesignRoot.Width, (workArea.Height - 32) / DesignRoot.Height));
        MinWidth = MaxWidth = Width = DesignRoot.Width * effectiveScale;
        MinHeight = MaxHeight = Height = DesignRoot.Height * effectiveScale;
        toastTimer.Tick += (_, _) => { Toast.Visibility = Visibility.Collapsed; toastTimer.Stop(); };
        Closed += (_, _) => toastTimer.Stop();

        foreach (var (key, title, icon, _) in pages)
        {
            var content = new Grid(); content.ColumnDefinitions.Add(new() { Width = new(31) }); content.ColumnDefinitions.Add(new()); content.ColumnDefinitions.Add(new() { Width = new(38) });
            // Binding Foreground to the ancestor RadioButton replaces the initial colour, so the
            // icon and the title follow the rail style's foreground, for example when the button
            // is checked.
            var iconText = T(icon, 18, "#243239"); iconText.FontFamily = new FontFamily("Segoe MDL2 Assets"); iconText.SetBinding(TextBlock.ForegroundProperty, new System.Windows.Data.Binding(nameof(Foreground)) { RelativeSource = new(RelativeSourceMode.FindAncestor, typeof(RadioButton), 1) });
            var text = T(title, 13, bold: true); text.SetBinding(TextBlock.ForegroundProperty, new System.Windows.Data.Binding(nameof(Foreground)) { RelativeSource = new(RelativeSourceMode.FindAncestor, typeof(RadioButton), 1) });
            content.Children.Add(iconText); Grid.SetColumn(text, 1); content.Children.Add(text);
            if (pages.First(p => p.Key == key).Pro) { var chip = T("PRO", 9, "#BCA26D"); chip.VerticalAlignment = VerticalAlignment.Center; chip.HorizontalAlignment = HorizontalAlignment.Right; Grid.SetColumn(chip, 2); content.Children.Add(chip); }
            var item = new RadioButton { Style = (Style)FindResource("Navigation"), Content = content, GroupName = "nav", Tag = key };
            AutomationProperties.SetName(item, title); AutomationProperties.SetAutomationId(item, "nav-" + key);
            item.Checked += (_, _) => Navigate(key); navigation.Add(key, item); NavigationPanel.Children.Add(item);
        }
        // Runs after every button is added, and fires Navigate for the starting page.
        navigation["dashboard"].IsChecked = true;
    }

    /// <summary>
    /// ConvertFromString throws on a string that is not a valid colour.
    /// </summary>
    private static SolidColorBrush B(string color) => new((Color)ColorConverter.ConvertFromString(color));

    /// <summary>
    /// Text wrapping is on by default, so long labels wrap instead of being clipped.
    /// </summary>
    private static TextBlock T(string text, double size = 14, string color = "#243239", bool bold = false) =>
        new() { Text = text, FontSize = size, Foreground = B(color), FontWeight = bold ? FontWeights.Bold : FontWeights.Normal, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };

    private static StackPanel Stack(params UIElement[] items)
    {
        var panel = new StackPanel();
        foreach (var child in items) panel.Children.Add(child);
        return panel;
    }

    private static FrameworkElement Gap(double height = 12) => new Border { Height = height };

    /// <summary>
    /// A 1-pixel rule with a centred 6x6 diamond. It is not hit-test visible, so it never takes
    /// clicks meant for other elements.
    /// </summary>
    private static Border Line()
    {
        var grid = new Grid();
        grid.Children.Add(new Border { Height = 1, Background = B("#D7D7C6"), VerticalAlignment = VerticalAlignment.Center });
        grid.Children.Add(new System.Windows.Shapes.Path { Data = Geometry.Parse("M0,3 L3,0 L6,3 L3,6 Z"), Fill = B("#AE9665"), Width = 6, Height = 6, HorizontalAlignment = HorizontalAlignment.Center });
        return new Border { Height = 7, Margin = new Thickness(0, 8, 0, 8), Child = grid, IsHitTestVisible = false };
    }

    private static Border Box(UIElement child, string color = "#F4F6F1", double padding = 14) =>
        new() { Background = B(color), CornerRadius = new CornerRadius(5), Padding = new Thickness(padding), Child = child };

    private static Grid Columns(UIElement left, UIElement right, double first = 1, double second = 1)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new() { Width = new(first, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = new(18) });
        grid.ColumnDefinitions.Add(new() { Width = new(second, GridUnitType.Star) });
        grid.Children.Add(left); Grid.SetColumn(right, 2); grid.Children.Add(right);
        return grid;
    }

    /// <summary>
    /// Lays items out row by row. The row count is the ceiling of items/columns: for example, 5
    /// items in 2 columns give 3 rows, and item 4 lands in row 2, column 0.
    /// </summary>
    private static Grid Matrix(int columns, params UIElement[] items)
    {
        var grid = new Grid();
        for (var c = 0; c < columns; c++) grid.ColumnDefinitions.Add(new());
        for (var r = 0; r < Math.Ceiling((double)items.Length / columns); r++) grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        for (var i = 0; i < items.Length; i++)
        {
            // Inner edges get a 6-pixel gutter, outer edges get none, and every cell gets 12
            // pixels below.
            var cell = new Border { Child = items[i], Margin = new Thickness(i % columns == 0 ? 0 : 6, 0, i % columns == columns - 1 ? 0 : 6, 12) };
            Grid.SetRow(cell, i / columns); Grid.SetColumn(cell, i % columns); grid.Children.Add(cell);
        }
        return grid;
    }

    private Button Btn(string label, Action? action = null, string? style = null, string? id = null)
    {
        var button = new Button { Content = label };
        if (style is not null) button.Style = (Style)FindResource(style);
        AutomationProperties.SetName(button, label);
        if (id is not null) AutomationProperties.SetAutomationId(button, id);
        // A button created without an action falls back to Preview with its label.
        button.Click += (_, _) => { if (action is not null) action(); else Preview(label, null); };
        return button;
    }

    private StackPanel Actions(params Button[] buttons)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        // Replaces each button's margin with an 8-pixel right gap, so any margin set earlier is
        // lost.
        foreach (var button in buttons) { button.Margin = new Thickness(0, 0, 8, 0); panel.Children.Add(button); }
        return panel;
    }

    private Border Info(string text, bool amber = false) => Box(T(text, 12, amber ? "#876831" : "#5D7768"), amber ? "#F7EFDB" : "#ECF2E8", 13);

    /// <summary>
    /// The initial text is set before TextChanged is attached, so creating the box does not write
    /// to the session; after that, every edit overwrites state.Values[key]. GuardServerSetting is
    /// attached before that handler.
    /// </summary>
    private TextBox Input(string key, string? fallback = null)
    {
        var input = new TextBox { Text = state.Get(key, fallback ?? "") };
        GuardServerSetting(input, key);
        AutomationProperties.SetAutomationId(input, "field-" + key);
        input.TextChanged += (_, _) => state.Values[key] = input.Text;
        return input;
    }

    /// <summary>
    /// Wraps Input with an accessible name and the shared field frame, so the title doubles as the
    /// automation name.
    /// </summary>
    private FrameworkElement Field(string title, string key, string hint = "", string? fallback = null)
    {
        var input = Input(key, fallback);
        AutomationProperties.SetName(input, title);
        return FieldShell(title, input, hint);
    }
}
