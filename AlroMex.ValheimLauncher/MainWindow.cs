/*
 * Runs the launcher window's self-check routines and builds its install page and first-run wizard.
 * The check routines drive the live page host through navigation, simulated clicks and raised
 * input events. Each records a pass or fail line in a shared checks list and writes PNG snapshots
 * of DesignRoot into the given directory. All of them share the window's state object, so later
 * checks depend on the modes earlier steps left behind, and each routine navigates back or
 * restores fields before returning. The wizard redraws itself with the next step index and
 * finishes by updating state and moving to the install page.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Reflection;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AlroMex.ValheimLauncher.Core;
using AlroMex.ValheimLauncher.Models;
using Media = System.Windows.Media;
using Border = System.Windows.Controls.Border;
using Expander = System.Windows.Controls.Expander;
using Panel = System.Windows.Controls.Panel;
using ProgressBar = System.Windows.Controls.ProgressBar;
using TextBlock = System.Windows.Controls.TextBlock;
using Point = System.Windows.Point;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfButton = System.Windows.Controls.Button;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfOpenFileDialog = Microsoft.Win32.OpenFileDialog;
using WpfSaveFileDialog = Microsoft.Win32.SaveFileDialog;

namespace AlroMex.ValheimLauncher;

public partial class MainWindow : Window
{
    /// <summary>
    /// Walks the connection-mode round trip in a fixed order: hidden advanced setting, cancelled
    /// switch, confirmed switch to direct mode, back to code mode, wizard, then a fresh start. Each
    /// check depends on the state the step before it left.
    /// </summary>
    void CaptureConnectionReview(string directory, List<string> checks)
    {
        // The expander is looked up again on every call rather than cached, so each use finds it
        // in whichever page is hosted now. Single throws if the id is missing or appears twice.
        Expander Advanced() => Descendants<Expander>(PageHost).Single(e => AutomationProperties.GetAutomationId(e) == "advanced-connection");
        Navigate("settings"); UpdateLayout();
        // IsVisible is tested, not mere presence, so a direct-mode button that exists inside the
        // collapsed expander still counts as hidden.
        Check(!Advanced().IsExpanded && !Descendants<System.Windows.Controls.Button>(PageHost).Any(b => AutomationProperties.GetAutomationId(b) == "connection-steam" && b.IsVisible), "Direct connection is tucked into collapsed advanced settings", checks);
        // Assumes the demo server is already running with a shareable code when this routine
        // starts. Otherwise this check fails whatever the cancel path does.
        Advanced().IsExpanded = true; UpdateLayout(); ClickReview("connection-steam"); ClickReview("modal-cancel"); Check(state.Running && state.CanShareJoinCode, "Cancel mode change preserves running code connection", checks);
        ClickReview("connection-steam"); ClickReview("modal-confirm");
        // The leading space in " -crossplay" matches the flag as a separate argument, not as part
        // of another word.
        Check(!state.Running && !state.Flag("crossplay") && !CommandPreview().Contains(" -crossplay"), "Explicit Steam switch stops demo and changes launch backend", checks);
        Check(!state.CanShareJoinCode && !Descendants<TextBlock>(PageHost).Any(t => t.Text == "DEMO-2468"), "Steam mode cannot share a stale join code", checks);
        // The toast is collapsed first so a pending notification does not cover the screenshot.
        Toast.Visibility = Visibility.Collapsed; SaveCapture(System.IO.Path.Combine(directory, "network-steam.png"), 1672, 941);
        // The expander is opened again because the code-mode button sits inside it.
        Advanced().IsExpanded = true; UpdateLayout(); ClickReview("connection-code"); ClickReview("modal-confirm");
        Check(state.Flag("crossplay") && !state.CanShareJoinCode, "Returning to code mode waits for server start", checks);
        // Two confirms move the wizard from step 0 to step 2. If step 1's validation fails, the
        // second confirm only rewrites the description and the wizard stays on step 1.
        Navigate("dashboard"); ClickReview("open-install"); ClickReview("setup-wizard"); ClickReview("modal-confirm"); ClickReview("modal-confirm");
        // The code-connection heading comes from SetupConnectionStep, so it appears only while the
        // crossplay flag is still set.
        Check(Descendants<TextBlock>(ModalBody).Any(t => t.Text == "코드 접속 · 기본") && !Descendants<WpfTextBox>(ModalBody).Any(t => AutomationProperties.GetAutomationId(t) == "field-port"), "Setup wizard uses code connection without a port entry step", checks);
        Toast.Visibility = Visibility.Collapsed; SaveCapture(System.IO.Path.Combine(directory, "setup-code.png"), 1672, 941);
        // The third confirm takes the step-2 branch, which marks the server installed and not
        // running.
        ClickReview("modal-confirm"); Check(state.Installed && !state.Running && state.Flag("crossplay"), "Setup completes with code backend ready for start", checks);
        Navigate("dashboard"); ClickReview("server-start"); ClickReview("modal-confirm"); Check(state.CanShareJoinCode && Descendants<TextBlock>(PageHost).Any(t => t.Text == "DEMO-2468"), "Starting after setup shows the sample join code again", checks);
    }
    /// <summary>
    /// Scales DesignRoot to exactly width×height with Stretch.Fill, so a window with a different
    /// aspect ratio is stretched rather than cropped.
    /// </summary>
    void SaveCapture(string path, int width, int height)
    {
        DesignRoot.UpdateLayout(); var visual = new DrawingVisual();
        using (var drawing = visual.RenderOpen()) drawing.DrawRectangle(new VisualBrush(DesignRoot) { Stretch = Stretch.Fill }, null, new Rect(0, 0, width, height));
        var image = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32); image.Render(visual);
        // The stride is width*4 because Pbgra32 uses four bytes per pixel, one int each. At
        // 1672×941 that is 1,573,352 ints.
        var pixels = new int[width * height]; image.CopyPixels(pixels, width * 4, 0);
        // If every pixel matches the first, nothing rendered, so this throws before any file is
        // created.
        if (pixels.All(pixel => pixel == pixels[0])) throw new InvalidOperationException("Review capture is blank: " + path);
        // File.Create replaces an earlier capture of the same name.
        var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(image)); using var output = File.Create(path); encoder.Save(output);
    }
    async Task CaptureServerEditGuardsAsync(string directory, List<string> checks)
    {
        Navigate("dashboard"); UpdateLayout();
        // TranslatePoint gives each button's offset inside PageHost. A smaller Y means the install
        // action sits higher on the page.
        var installButton = FindButton("서버 설치"); var installTop = installButton.TranslatePoint(new Point(), PageHost).Y;
        var startButton = FindButton("▷ 서버 시작"); var startTop = startButton.TranslatePoint(new Point(), PageHost).Y;
        Check(installTop < startTop, "Dashboard installation actions precede lifecycle actions", checks);
        // Expected to open the install-required dialog rather than start anything, since the
        // server is not installed at this point.
        await StartLiveAsync();
        Check(ModalTitle.Text == "서버 설치 필요" && ModalDescription.Text.Contains("서버를 먼저 설치해야"), "Missing installation shows an explanation before navigation", checks);
        // A custom path is typed first, so the default-folder button must visibly overwrite it for
        // the next check to pass.
        HideDialog(); Navigate("install"); UpdateLayout(); FindControl<WpfTextBox>("field-install").Text = System.IO.Path.Combine(R.Store.Root, "custom-install");
        FindButton("기본폴더").RaiseEvent(new RoutedEventArgs(WpfButton.ClickEvent));
        Check(state.Get("install", "") == System.IO.Path.Combine(R.Store.Root, "server") && FindControl<WpfTextBox>("field-install").Text == state.Get("install", ""), "Default folder button restores the launcher data root server path", checks);
        Check(!Descendants<TextBlock>(PageHost).Any(t => t.Text == "진행 상황") && !pages.Any(p => p.Key == "network"), "Removed progress section and remote panel are absent", checks);
        // Reflection sets ServerController's private process field to this process; the guard
        // checks below rely on the controller then treating the server as running. If the field is
        // renamed, GetField returns null and the ! only hides the warning, so SetValue throws. The
        // using disposes the process handle when the method ends, after the field is cleared.
        var processField = typeof(ServerController).GetField("process", BindingFlags.Instance | BindingFlags.NonPublic)!; using var current = Process.GetCurrentProcess();
        // The finally block clears the injected process, closes any dialog and reloads the draft,
        // so later routines see a stopped server even when a check throws.
        try
        {
            processField.SetValue(R.Server, current); Navigate("dashboard"); UpdateLayout();
            var name = FindControl<WpfTextBox>("field-name"); var original = state.Get("name", "");
            // Preview events are used because the guard must mark them Handled before the control
            // reacts. The name must stay equal to its value before the click.
            var mouse = new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left) { RoutedEvent = Mouse.PreviewMouseDownEvent };
            name.RaiseEvent(mouse); Check(mouse.Handled && state.Get("name", "") == original, "Edit guard: mouse input is blocked before changing server name", checks);
            Guard("server-name click explains required shutdown", checks); var toggle = FindControl<WpfCheckBox>("toggle-public");
            // KeyEventArgs needs a presentation source; FromVisual(this) supplies the window's
            // own.
            var key = new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(this), Environment.TickCount, Key.Space) { RoutedEvent = Keyboard.PreviewKeyDownEvent }; toggle.RaiseEvent(key);
            Check(key.Handled, "Edit guard: keyboard toggle input is blocked", checks); Guard("public toggle explains required shutdown", checks);
            Navigate("install"); UpdateLayout(); FindButton("기본폴더").RaiseEvent(new RoutedEventArgs(WpfButton.ClickEvent)); Guard("default folder button is guarded", checks);
            FindButton("설치시작").RaiseEvent(new RoutedEventArgs(WpfButton.ClickEvent)); Guard("installation button is guarded without starting SteamCMD", checks);
            // A delta of 120 is one standard wheel notch.
            var branch = FindControl<System.Windows.Controls.ComboBox>("field-branch"); var wheel = new MouseWheelEventArgs(Mouse.PrimaryDevice, Environment.TickCount, 120) { RoutedEvent = Mouse.PreviewMouseWheelEvent }; branch.RaiseEvent(wheel);
            Check(wheel.Handled, "Edit guard: branch mouse wheel is blocked", checks); Guard("branch selector explains required shutdown", checks);
            // The copy carries a changed name, so a successful save would be detectable in both
            // memory and disk.
            var beforeGuardedSettings = new Dictionary<string, string>(R.Profile.Values); beforeGuardedSettings["name"] = "Must not save";
            // Only ServerMustBeStoppedException counts as a pass. If the save returns, the
            // InvalidOperationException escapes this method after the finally runs, and the later
            // catch re-reads the stored profile to confirm neither copy changed.
            try { await R.SaveDraftAsync(beforeGuardedSettings, new Dictionary<string, bool>(R.Profile.Flags)); throw new InvalidOperationException("Running settings unexpectedly saved"); }
            catch (ServerMustBeStoppedException) { Check(R.Profile.Get("name", "") == original && R.Store.Load().Active.Get("name", "") == original, "Edit guard: core rejects running changes without altering memory or disk", checks); }
            // Clicking install again brings the guard dialog back on screen for the capture.
            FindButton("설치시작").RaiseEvent(new RoutedEventArgs(WpfButton.ClickEvent)); UpdateLayout(); SaveCapture(System.IO.Path.Combine(directory, "server-edit-guard.png"), 1672, 941);
        }
        finally { processField.SetValue(R.Server, null); HideDialog(); LoadDraft(); Navigate("dashboard"); }
        Check(!R.LicenseActive, "Edit guard: QA does not grant PRO access", checks);
    }
    void CaptureServerStatus(string directory, List<string> checks)
    {
        Navigate("dashboard"); Toast.Visibility = Visibility.Collapsed; PageModeLabel.Text = "UI CHECK"; UpdateLayout();
        // ServerSnapshot is a record, so each with-expression yields a modified copy and leaves
        // stopped and running unchanged.
        var stopped = new ServerSnapshot(false, "서버 중지", null, null, null, null, null); var running = stopped with { Running = true, State = "접속 준비 완료" };
        // Tuple fields are: label, snapshot, pending operation, installed, expected icon-tag
        // prefix, heading text and whether the progress bar shows. For example, "installing" pairs
        // a stopped snapshot with an operation and installed false, and expects the installing
        // icon with progress.
        var cases = new[]
        {
            ("stopped", stopped, null as string, true, "stopped", "서버 중지", false),
            ("running", running, null as string, true, "running", "서버 가동 중", false),
            ("installing", stopped, "서버 설치·검증", false, "installing", "설치 · 검증 중", true),
            ("starting", running with { State = "접속 코드 확인 중" }, null as string, true, "installing", "서버 준비 중", true),
            ("stopping", running with { State = "안전 종료 중" }, "서버 업데이트", true, "stopped", "안전 종료 중", true),
            ("error", running with { Error = "릴레이 연결 오류 · 로그를 확인하세요" }, null as string, true, "stopped", "서버 확인 필요", false),
            ("missing", stopped, null as string, false, "installing", "서버 설치 필요", false),
            ("update", stopped, "예약 서버 업데이트", true, "installing", "업데이트 중", true),
            ("crash", stopped with { State = "서버 종료 · 로그 확인" }, null as string, true, "stopped", "서버 확인 필요", false),
            ("check-only", stopped, "업데이트 확인", true, "stopped", "서버 중지", false),
            ("ready-during-update", running, "서버 업데이트", true, "running", "서버 가동 중", false),
            ("retry-install", stopped with { State = "서버 종료 · 로그 확인" }, "서버 설치·검증", true, "installing", "설치 · 검증 중", true)
        };
        // The illustration's callback captures this variable, so reassigning it in the loop makes
        // the next refresh resolve the new case.
        var current = cases[0];
        var panel = Descendants<Border>(PageHost).Single(i => AutomationProperties.GetAutomationId(i) == "server-state-panel");
        // The live panel is replaced at the same index so the fixture illustration occupies the
        // same layout slot.
        var panelParent = (Panel)panel.Parent; var panelIndex = panelParent.Children.IndexOf(panel); panelParent.Children.RemoveAt(panelIndex);
        var illustration = LiveServerIllustration(() => ResolveStatusScene(current.Item2, current.Item3, current.Item4), true); panelParent.Children.Insert(panelIndex, illustration);
        foreach ((var label, var shown, var operation, var installed, var expected, var title, var progress) in cases)
        {
            current = (label, shown, operation, installed, expected, title, progress);
            // The bindings are copied with ToArray so the list may change during the refresh
            // without breaking enumeration.
            foreach (var bind in liveBindings.ToArray()) bind();
            UpdateLayout();
            var icon = Descendants<System.Windows.Controls.Image>(illustration).Single();
            var heading = Descendants<TextBlock>(illustration).Single(t => AutomationProperties.GetAutomationId(t) == "server-state-title");
            var bar = Descendants<ProgressBar>(illustration).Single();
            // The expression `bar.Visibility == Visibility.Visible == progress` groups left to
            // right, comparing "bar visible" with the expected flag. The icon tag must start with
            // the expected state plus a colon.
            Check(icon.Source is DrawingImage && icon.Tag?.ToString()?.StartsWith(expected + ":") == true && heading.Text == title && bar.Visibility == Visibility.Visible == progress, "Status vector icon switches in place: " + label, checks);
            // A ScrollableHeight under 1 means the dashboard fits without scrolling at the current
            // size.
            Check(PageScroller.ScrollableHeight < 1 && icon.ActualWidth == 40 && AutomationProperties.GetName(icon).Contains(title), "Status layout fits with accessible state: " + label, checks);
            // Only four representative states are saved, each at the review size and at 1366×768.
            if (label is "running" or "installing" or "stopped" or "error") { SaveCapture(System.IO.Path.Combine(directory, "status-" + label + ".png"), 1672, 941); SaveCapture(System.IO.Path.Combine(directory, "status-" + label + "-1366x768.png"), 1366, 768); }
        }
        // The fixtures only feed the status resolver, so the real controller must still be
        // stopped, with no join code and no license.
        Check(!R.Server.Running && R.Server.Snapshot.JoinCode == null && !R.LicenseActive, "Status fixtures leave server and license untouched", checks);
        PageModeLabel.Text = "LIVE"; Navigate("dashboard");
    }
    UIElement InstallPage()
    {
        PageMeta("SteamCMD 기반 설치부터 버전 전환까지, 한곳에서 준비하세요.", Btn("설치 마법사", () => SetupWizard(), "Primary", "setup-wizard"));
        // Step 01 is always marked complete; the others follow state.Installed. Step 04's subtitle
        // depends on the crossplay flag.
        var path = Matrix(4, Step("01", "설치 경로", "서버 전용 폴더 지정", true), Step("02", "서버 다운로드", "SteamCMD · Anonymous", state.Installed), Step("03", "월드 선택", state.CurrentWorld, state.Installed), Step("04", "친구 초대", state.Flag("crossplay") ? "서버 시작 후 코드 확인" : "Steam 직접 접속 · 고급", state.Installed));
        // The import action's confirm sets Installed directly without inspecting any folder. The
        // install button's label switches between first install and reinstall on that same flag.
        var server = Card("서버 설치", "STEAM DEDICATED SERVER  /  APP 896660", Stack(Field("설치 폴더", "install"), Gap(12), Actions(Btn("경로 선택", () => Preview("설치 경로 선택", "실제 폴더 선택은 구현 단계에 연결합니다. 지금은 경로 입력창에서 샘플 경로를 편집할 수 있습니다.")), Btn("기존 서버 가져오기", () => Confirm("기존 서버 연결", "기존 폴더와 버전을 검사하는 예시입니다.", () => { state.Installed = true; }))), Gap(18),
            Pair("설치 상태", state.Installed ? "설치됨 · 샘플" : "설치 전 · 샘플"), Pair("서버 채널", "공개 안정 버전"), Pair("서버 버전", "1.0 · 예시"), Pair("인증 방식", "Steam 익명 로그인"), Line(),
            Actions(Btn(state.Installed ? "서버 다시 설치" : "서버 설치", () => Confirm("서버 설치", "SteamCMD 준비 → 다운로드 → 무결성 검사 → 초기 설정의 미리보기입니다.", () => { state.Installed = true; AddLog("INFO", "설치 완료 예시"); }), "Primary", "install-server"), Btn("파일 무결성 검사", () => Preview("무결성 검사", "선택한 서버 설치 파일을 검사하고 손상된 파일을 복구하는 흐름입니다. 아직 SteamCMD를 호출하지 않습니다.")))), "\uE8A5");
        var update = Card("버전 · 업데이트", "업데이트 전 백업을 함께 준비하세요.", Stack(Select("설치 채널", "branch", "공개 안정 버전", "테스트 채널 · 제공 여부 확인 필요"), Gap(12), Toggle("업데이트 전 백업", "backupBeforeUpdate", "월드 전체와 운영 설정 보관"), Gap(16), Info("실제 빌드 번호와 테스트 채널은 설치 파일·Steam 정보를 확인한 뒤 표시할 예정입니다."), Gap(16),
            Actions(Btn("업데이트 확인", () => Preview("업데이트 확인", "현재 버전 / 최신 버전 / 변경 내용 / 예상 작업 시간을 비교하는 화면입니다.")), Btn("업데이트 적용", () => Confirm("서버 업데이트", "실제 구현 시 서버 종료와 백업 후 업데이트합니다.", () => AddLog("INFO", "업데이트 예시 완료")), "Primary")), Gap(12),
            Actions(Btn("이전 버전 복구", () => Preview("롤백 준비", "버전과 월드 저장 형식의 호환성을 확인하고, 해당 시점의 서버·월드 백업을 함께 선택하는 흐름입니다.")), Btn("패치 노트", () => Preview("Valheim 1.0 패치 노트", "Deep North, 새로운 제작·탐험 콘텐츠, 업적 및 Unity 엔진 변경이 포함되었습니다. 공식 출처는 docs/RESEARCH.md에 정리했습니다.")))), "\uE8A5");
        return Stack(path, Gap(7), Columns(server, update, 1, 1));
    }
    /// <summary>
    /// A complete step gets a check mark and a lighter background; an open step gets a circle and a
    /// darker one.
    /// </summary>
    static UIElement Step(string n, string title, string subtitle, bool complete) => Box(Stack(T(n + (complete ? "   ✓" : "   ○"), 11, "#9B8051", true), Gap(9), T(title, 16, "#344D40", true), Gap(5), T(subtitle, 11, "#7E8D7B")), complete ? "#F9FAF3" : "#E2E7DC", 17);
    /// <summary>
    /// Valid steps are 0 to 2; titles is indexed by step, so any larger value throws.
    /// </summary>
    void SetupWizard(int step = 0)
    {
        string[] titles = ["설치 폴더를 선택하세요", "첫 서버를 설정하세요", "마지막으로 접속 방식을 확인하세요"];
        UIElement body = step switch { 0 => Stack(Field("서버 설치 경로", "install"), Gap(12), Field("월드 저장 경로", "savedir")), 1 => Stack(Field("서버 이름", "name"), Gap(12), Field("월드 이름", "world"), Gap(12), PasswordField()), _ => SetupConnectionStep() };
        // The confirm label and action change on the last step; width 580 fixes the dialog size
        // for all three steps.
        ShowDialog(titles[step], $"첫 실행 마법사  ·  {step + 1} / 3", body, step == 2 ? "목업 설치 완료" : "다음 단계  →", () => {
            // Step 1 validates before advancing. On error the dialog stays open and shows the
            // message in its description.
            if (step == 1 && SettingsError() is { } validationError) { ModalDescription.Text = validationError; return; }
            // The final step runs SettingsError again so a completed wizard never holds invalid
            // settings, then copies the world field into CurrentWorld.
            if (step < 2) SetupWizard(step + 1); else if (SettingsError() is { } live) { ModalDescription.Text = live; } else { state.Installed = true; state.Running = false; state.CurrentWorld = state.Get("world", ""); HideDialog(); Navigate("install"); ToastMessage("첫 실행 마법사를 완료했습니다. 실제 다운로드는 수행하지 않았습니다."); } }, width: 580);
    }
    UIElement SetupConnectionStep()
    {
        var panel = Stack(T(state.Flag("crossplay") ? "코드 접속 · 기본" : "Steam 직접 접속 · 고급", 21, "#3C5C46", true), Gap(12), Info(state.Flag("crossplay") ? "크로스플레이를 켠 상태로 시작합니다. 공유기 포트포워딩 없이 코드를 전달해 친구를 초대하세요." : "현재 고급 설정에서 Steam 직접 접속을 선택했습니다. 기본 코드 접속으로 변경할 수 있습니다.", !state.Flag("crossplay")), Gap(12), T("설치 완료 → 대시보드에서 서버 시작 → 코드 확인 → 친구에게 전달", 13, "#5D7768"), Gap(12), T("현재는 목업 설치만 완료됩니다. 실제 다운로드와 코드 발급은 다음 단계에서 연결합니다.", 12, "#7B867D"));
        // The switch button appears only in direct mode. It stops the demo, turns crossplay on and
        // redraws step 2, which then shows the code heading.
        if (!state.Flag("crossplay")) { panel.Children.Add(Gap(12)); panel.Children.Add(Btn("기본 코드 접속으로 변경", () => { state.Running = false; state.Flags["crossplay"] = true; SetupWizard(2); }, "Primary", "wizard-code")); }
        return panel;
    }
    FrameworkElement PasswordField()
    {
        // Every keystroke writes straight into state.Values, so the password needs no confirm step
        // to be kept, and it starts from the stored value.
        var input = new System.Windows.Controls.PasswordBox { Password = state.Get("password", "") }; AutomationProperties.SetName(input, "접속 비밀번호"); input.PasswordChanged += (_, _) => state.Values["password"] = input.Password;
        return FieldShell("접속 비밀번호", input, "공개: 5자 이상 · 비공개: 생략 가능");
    }
}
