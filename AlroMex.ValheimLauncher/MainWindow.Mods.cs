/*
 * Builds the mods page of the main window and the dialogs it opens. The page holds a summary card
 * with an install guide, a searchable and filterable list of registered mod packages, a list of
 * mod settings files, and modpack and bulk tools. The UI parts only read R.Mods and R.Profile to
 * decide what to show. Every change to mods is handed to R.MutateProAsync with an
 * operation label. Install, cleanup and per-mod management each
 * open a dialog through ShowDialog, and the install flow always navigates back to the "mods" page,
 * whether it succeeds or throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Microsoft.Win32;
using AlroMex.ValheimLauncher.Core;
namespace AlroMex.ValheimLauncher;

public partial class MainWindow
{
    /// <summary>
    /// Builds a labelled drop-down that shows each choice's Label and stores its Id. The key is
    /// passed to GuardServerSetting and also forms the automation id "field-" + key.
    /// </summary>
    private FrameworkElement WorldSelect(
        string label,
        string key,
        WorldChoice[] choices,
        string selected,
        Action<string> changed)
    {
        var combo = new ComboBox { ItemsSource = choices, DisplayMemberPath = "Label", SelectedValuePath = "Id", SelectedValue = selected };
        GuardServerSetting(combo, key);
        AutomationProperties.SetName(combo, label);
        AutomationProperties.SetAutomationId(combo, "field-" + key);
        // The handler is attached after the initial SelectedValue is set, so building the control
        // does not call changed. Only string values are forwarded, so a cleared (null) selection
        // is ignored.
        combo.SelectionChanged += (_, _) =>
        {
            if (combo.SelectedValue is string value)
                changed(value);
        };
        return FieldShell(label, combo, "");
    }

    /// <summary>
    /// Builds the page from one snapshot of the mod list per call. Searching and filtering
    /// afterwards only hide or show rows that were already built; they never rebuild them.
    /// </summary>
    private UIElement LiveMods()
    {
        PageMeta("파일을 선택하면 설치부터 켜기까지 한 번에 진행합니다. 변경 사항은 다음 서버 시작에 적용됩니다.",
            LiveButton("새로고침", () => Task.CompletedTask, null, false, null, true, false), LiveButton("기존 모드 정리", CleanupModsLive, "Danger", true, null, true, true),
            LiveButton("모드 설치", InstallModsLive, "Primary", true, null, true, true));

        // Descending order on IsLoader puts true first, so loader packages always head the list.
        // The remaining packages are sorted by name.
        var mods = R.Mods.List(R.Profile).OrderByDescending(p => p.IsLoader).ThenBy(p => p.Name).ToArray();
        bool installed = SteamInstaller.IsInstalled(R.Profile.PathValue("install"));
        bool loader = R.Mods.LoaderReady(R.Profile);
        // Both counts leave out loader packages. For example, one enabled loader plus two other
        // mods, one of them enabled, gives "1" enabled of "2" registered.
        var overview = Card(
            "모드 설치",
            $"켜진 모드 {mods.Count(p => p.Enabled && !p.IsLoader)}개 · 등록된 모드 {mods.Count(p => !p.IsLoader)}개",
            ModInstallGuide(installed, loader), "\uE8A5");
        // The initial search text and filter are read from state under modSearch and modFilter,
        // defaulting to empty and "전체".
        var search = new TextBox { Text = state.Get("modSearch", ""), ToolTip = "모드 이름으로 검색" };
        AutomationProperties.SetAutomationId(search, "mod-search");
        AutomationProperties.SetName(search, "모드 이름 검색");
        var filter = new ComboBox { ItemsSource = new[] { "전체", "켜짐", "꺼짐", "준비 필요" }, SelectedItem = state.Get("modFilter", "전체") };
        AutomationProperties.SetAutomationId(filter, "mod-filter");
        AutomationProperties.SetName(filter, "모드 상태 필터");
        var body = new StackPanel(); AutomationProperties.SetAutomationId(body, "mod-list");
        // Each row keeps its package, its enable issue and its Border, so FilterMods can toggle
        // visibility without recreating anything.
        var entries = new List<(ModPackage Package, string? Issue, UIElement Border)>();
        foreach (var package in mods)
        {
            // A non-null issue means the package cannot be enabled yet. It is computed once here
            // and reused by the badge, the button label and the "준비 필요" filter.
            string? issue = R.Mods.EnableIssue(R.Profile, package);
            var title = T(package.Name, 15, "#354F45", true); title.TextWrapping = TextWrapping.Wrap;
            string detail = (package.IsLoader ? "기본 도구 · BepInEx" : "서버 모드") + (package.Version.Length > 0 ? " · v" + package.Version : "");
            var left = Stack(title, Gap(3), T(detail, 11, "#243239", false));
            if (issue != null)
            {
                // Only the first line of the issue is shown in the list; ShowModDetails shows the
                // full text. For "A\nB", the row shows "A".
                string firstRemedy = issue.Split('\n')[0];
                var issueText = T(firstRemedy, 12, "#986A32", false);
                issueText.TextWrapping = TextWrapping.Wrap;
                left.Children.Add(Gap(6)); left.Children.Add(issueText);
            }
            // Enabled takes priority over an issue, so an enabled package that has an issue still
            // shows the "켜짐" badge. The button switches the mod, or opens ShowModDetails when a
            // disabled mod has an issue.
            var right = Stack(Badge(package.Enabled ? "켜짐" : issue != null ? "준비 필요" : "꺼짐", package.Enabled),
                Gap(6), Actions(
                    LiveButton(package.Enabled ? "끄기" : issue != null ? "해결 방법" : "켜기", () => ToggleModOrShowDetails(package, issue), null, true, null, true, true),
                    LiveButton("관리", () => ShowModDetails(package), null, true, null, true, false)));
            var border = new Border { Padding = new Thickness(14), Margin = new Thickness(0, 0, 0, 8), CornerRadius = new CornerRadius(6), Background = B("#F2F3EC"), Child = Columns(left, right, 1.5, 1) };
            body.Children.Add(border);
            entries.Add((package, issue, border));
        }
        // The message is chosen once: no mods at all, or nothing matching. The element sits last
        // in the list and is shown only when FilterMods counts zero visible rows, so with no mods it
        // is always visible.
        var empty = Info(mods.Length == 0 ? "아직 모드가 없습니다. 위의 ‘모드 설치’에서 파일을 선택하면 바로 시작할 수 있습니다." : "조건에 맞는 모드가 없습니다. 검색어나 상태 필터를 바꿔 보세요.", false);
        body.Children.Add(empty);
        // FilterMods runs once right after the handlers are attached, so a restored search or
        // filter takes effect as soon as the page is built; later changes run it again and store
        // them for the next build.
        BindModFilter(search, filter, entries, empty); FilterMods(search, filter, entries, empty);

        var list = Card("내 모드", "켜진 모드만 다음 서버 시작에 적용됩니다. 끄면 파일은 보관되어 다시 켤 수 있습니다.",
            Stack(Columns(FieldShell("이름 검색", search, ""), FieldShell("상태", filter, ""), 3, 1), Gap(12), body), "\uE8A5");
        // The file list is read once when the page is built. Each row's edit button captures its
        // own file path.
        string[] configs = R.Mods.ConfigurationFiles(R.Profile).ToArray();
        Expander configsSection = new() {
            Header = $"모드 설정 파일 · {configs.Length}개",
            Padding = new Thickness(14), Background = B("#F2F3EC"),
            Content = Stack(Gap(10), Info("모드를 켜고 서버를 한 번 실행하면 설정 파일이 만들어집니다. 서버를 종료한 뒤 편집하세요. 저장 전 원본은 자동 보관합니다.", false), Gap(10),
                configs.Length == 0 ? Info("아직 생성된 설정 파일이 없습니다.", false)
                    : Table(new[] { "설정 파일", "작업" }, configs.Select(ModConfigRow), [4, 1]))
        };
        // Bulk disabling asks first through ConfirmDisableAllMods, while the modpack buttons call
        // ExportModpack and ImportModpack directly.
        Expander tools = new() {
            Header = "모드팩 · 전체 끄기 · 폴더",
            Padding = new Thickness(14), Background = B("#F2F3EC"),
            Content = Stack(Gap(10), Info("모드팩은 등록한 파일을 한 ZIP으로 묶습니다. 가져온 모드는 꺼진 상태로 추가되므로 필요한 항목을 켜 주세요.", false), Gap(10),
                    Actions(LiveButton("모드팩 저장", ExportModpack, null, true, null, true, true), LiveButton("모드팩 불러오기", ImportModpack, null, true, null, true, true), LiveButton("모드 모두 끄기", ConfirmDisableAllMods, null, true, null, true, true),
                        LiveButton("모드 폴더 열기", OpenBepInExFolder, null, false, null, true, false)), Gap(10), LiveButton("상세 진단", DiagnoseMods, null, false, null, true, false))
        };
        return Stack(overview, Gap(14), list, Gap(14), configsSection, Gap(10), tools);
    }

    /// <summary>
    /// Instantiates the ModInstallGuideTemplate resource and fills its named parts. ApplyTemplate
    /// must run before FindName, because template parts exist only after the template is applied.
    /// Each cast throws if a part is missing or has another type.
    /// </summary>
    private UIElement ModInstallGuide(bool installed, bool loader)
    {
        var template = new ContentControl { Template = (ControlTemplate)FindResource("ModInstallGuideTemplate") };
        AutomationProperties.SetAutomationId(template, "mod-install-guide");
        template.ApplyTemplate();
        var title = (TextBlock)template.Template.FindName("GuideTitle", template);
        var hint = (TextBlock)template.Template.FindName("GuideHint", template);
        var status = (TextBlock)template.Template.FindName("GuideStatus", template);
        var action = (ContentControl)template.Template.FindName("GuideAction", template);
        var download = (Button)template.Template.FindName("GuideDownload", template);
        var bepInEx = (Button)template.Template.FindName("GuideBepInEx", template);
        var bepInExHelp = (Button)template.Template.FindName("GuideBepInExHelp", template);
        var thunderstore = (Button)template.Template.FindName("GuideThunderstore", template);
        var select = (Button)template.Template.FindName("GuideSelect", template);

        // Reads the server and job state fresh on every call. Only the status line and the
        // select button are re-evaluated later; the title, hint and action are fixed by the
        // arguments.
        void update()
        {
            UpdateBepInExStatus(status, installed);
            UpdateBepInExSelect(select);
        }

        // The download button and the BepInEx button open the same URL.
        download.Click += OpenBepInExDownloadClick;
        bepInEx.Click += OpenBepInExDownloadClick;
        bepInExHelp.Click += ShowBepInExHelpClick;
        thunderstore.Click += OpenThunderstoreClick;
        select.Click += SelectBepInExZipClick;
        update();
        // Registering update in liveBindings lets the status text be refreshed later without
        // rebuilding the guide.
        liveBindings.Add(update);
        // There are three states: server not installed; installed with loader ready; installed
        // without loader. With installed = true and loader = false, the guide asks for the BepInEx
        // ZIP to be picked together with the mods.
        title.Text = !installed ? "서버를 먼저 설치해 주세요"
            : loader ? "원하는 모드를 골라 주세요" : "처음이라면 BepInEx도 함께";
        hint.Text = !installed ? "서버 설치를 마치면 모드를 추가할 수 있습니다."
            : loader ? "서버용 ZIP·DLL을 선택하세요.\n설치 후 바로 켜 드립니다."
                : "모드 실행에 필요한 기본 도구입니다.\nWindows용 BepInEx ZIP과 모드를 함께 선택하세요.";
        // Without an installed server, the action navigates to the install page instead of
        // opening the file picker.
        action.Content = !installed ? LiveButton("서버 설치로 이동", OpenInstallPage, "Primary", false, null, false, false)
            : LiveButton("파일 선택해서 설치", InstallModsLive, "Primary", true, null, true, true);
        return template;
    }

    /// <summary>
    /// Shows the help template in a wide dialog and returns a completed task, because ShowDialog is
    /// not awaited.
    /// </summary>
    private Task ShowBepInExHelp()
    {
        ContentControl helpTemplate = new()
        { Template = (ControlTemplate)FindResource("BepInExHelpTemplate") };
        AutomationProperties.SetAutomationId(helpTemplate, "bepinex-install-help");
        ShowDialog(
            "BepInEx 설치 방법",
            "탭을 차례로 눌러 따라 해 보세요. · Windows 전용 서버",
            Stack(helpTemplate, Gap(12),
                Actions(LiveButton("다운로드 페이지 ↗", () => OpenUrl(BepInExDownloadUrl), null, false, null, false, false),
                    LiveButton("ZIP 파일 선택", async () => { HideDialog(); await InstallModsLive(); }, "Primary", true, null, true, true))),
            width: 960); return Task.CompletedTask;
    }

    /// <summary>
    /// Builds a cleanup plan from the current profile and all configured profiles before any dialog
    /// appears. An empty plan only shows an information dialog. The confirmed action reuses this
    /// same plan, so it cleans the entries found at planning time.
    /// </summary>
    private Task CleanupModsLive()
    {
        var plan = R.Mods.PlanCleanup(R.Profile, R.Configuration.Profiles);
        if (plan.Entries.Count == 0)
        {
            ShowDialog("기존 모드 정리", "정리할 기존 BepInEx·모드 파일이 없습니다.", width: 580); return Task.CompletedTask;
        }
        ShowDialog("기존 BepInEx·모드 정리", "정리할 파일을 확인해 주세요.", Stack(
            Info("BepInEx와 모든 모드·설정 파일을 설치 폴더에서 치우고, 등록된 모드 목록도 초기화합니다. 이후 ZIP으로 다시 설치하세요.", true), Gap(12),
            T("대상 서버 폴더", 13, "#354F45", true), Code(plan.InstallPath), Gap(10),
            T($"정리 대상 · {plan.FileCount}개 파일 · {SafeFiles.FormatBytes(plan.Bytes)}", 13, "#354F45", true),
            new ScrollViewer { MaxHeight = 160, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = Code(string.Join("\n", plan.Entries)) }, Gap(12),
            Info("월드·백업·서버 본체는 유지됩니다. 정리한 원본은 서버 폴더의 .t2-mod-cleanup에 따로 보관합니다. 같은 설치 폴더를 쓰는 모든 프로필의 모드가 정리됩니다.", false)),
            "원본 보관 후 정리", () => ConfirmLive("기존 모드·설정 정리",
                "모드가 실행되는 상태에서는 정리하면서 Valheim과 연결 중인 프로그램도 멈춥니다.\n저장하지 않은 게임 저장과 서버 월드가 손상될 수 있으므로 반드시 저장·접속을 종료한 뒤 계속하세요. 정리한 파일의 복사본은 서버 폴더 안의 .t2-mod-cleanup에 따로 보관합니다.\n원본 복원은 자동으로 바로 되돌리지 않고 확인을 요청합니다.",
                () =>
                {
                    // The cleanup runs on the approved plan for every profile that shares the
                    // install folder; StartModCleanup shows the archive folder afterwards.
                    StartModCleanup(ct => R.Mods.CleanupAsync(R.Profile, plan, R.Configuration.Profiles, ct));
                    return Task.CompletedTask;
                }), width: 580); return Task.CompletedTask;
    }

    /// <summary>
    /// Requires an installed server before the picker opens. Several ZIP or DLL files can be
    /// installed in one mutation.
    /// </summary>
    private async Task InstallModsLive()
    {
        if (!SteamInstaller.IsInstalled(R.Profile.PathValue("install")))
        {
            ShowDialog("서버 설치 필요", "서버를 먼저 설치한 뒤 모드를 설치해 주세요.", width: 580); return;
        }
        var picker = new OpenFileDialog
        {
            Title = "설치할 서버 모드 선택 · 여러 파일을 함께 선택할 수 있습니다",
            Filter = "서버 모드 ZIP · DLL|*.zip;*.dll",
            Multiselect = true,
            CheckFileExists = true
        };
        if (picker.ShowDialog(this) != true) return;
        // Starts empty and is assigned inside the mutation lambda, so it stays empty if the
        // install produces no results.
        IReadOnlyList<ModInstallResult> results = Array.Empty<ModInstallResult>();
        // ModInstallRun installs the picked files through Mods.InstallFilesAsync and logs its
        // progress.
        var install = new ModInstallRun { window = this, picker = picker };
        try
        {
            await R.MutateProAsync("모드 설치", async ct => { await install.InstallAsync(ct); results = install.results; }, true);
        }
        catch { Navigate("mods"); throw; }
        Navigate("mods");
        // For example, three results with two Enabled give "사용 준비 2개 · 확인 필요 1개". Results that are
        // not Enabled are shown flagged.
        int enabled = results.Count(r => r.Enabled);
        ShowDialog("모드 설치 결과", $"사용 준비 {enabled}개 · 확인 필요 {results.Count - enabled}개", new ScrollViewer
        { MaxHeight = 360, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = Stack(results.Select(install.ResultBlock).ToArray()) }, width: 580);
    }

    /// <summary>
    /// Recomputes the enable issue when the dialog opens, so the dialog reflects current state
    /// rather than the list snapshot.
    /// </summary>
    private Task ShowModDetails(ModPackage package)
    {
        string? issue = R.Mods.EnableIssue(R.Profile, package);
        var sections = new List<UIElement>
        {
            Info(package.Enabled ? "켜져 있습니다. 다음 서버 시작에 이 모드가 적용됩니다." : issue ?? "설치 준비가 끝났습니다. 목록에서 ‘켜기’를 누르세요.", issue != null),
            Gap(12),
            T("필요한 모드", 14, "#354F45", true),
            Info(package.Dependencies.Length == 0 ? "패키지에 별도로 기재된 필수 모드가 없습니다." : string.Join("\n", package.Dependencies), false),
            Gap(12),
            Info("서버용 모드인지, 친구들도 같은 모드를 설치해야 하는지 제작자 안내를 확인하세요. 게임 버전과 코드 접속 지원 여부는 모드마다 다릅니다.", false),
            Gap(12),
            Actions(
                LiveButton("필요 모드 파일 추가", async () => { HideDialog(); await InstallModsLive(); }, null, true, null, true, true),
                LiveButton("새 파일로 업데이트", async () =>
                {
                    string? file = PickFile("새 버전 모드 ZIP · DLL|*.zip;*.dll");
                    // A null file means the picker was cancelled, and the dialog stays open.
                    if (file == null) return;
                    HideDialog();
                    await R.MutateProAsync("모드 업데이트", ct => R.Mods.UpdateAsync(R.Profile, package, file, ct), true);
                }, null, true, null, true, true),
                LiveButton("삭제", () => ConfirmLive("모드 삭제",
                    package.Name + "을(를) 끄고 목록에서 제거합니다. 파일은 보관함으로 이동합니다. 이 모드를 필요로 하는 다른 모드가 켜져 있으면 삭제하지 않습니다.",
                    () => R.MutateProAsync("모드 삭제", async ct =>
                    {
                        // The mod is disabled before it is removed. If disabling throws, Remove is
                        // never reached.
                        if (package.Enabled) await R.Mods.SetEnabledAsync(R.Profile, package, false, ct);
                        R.Mods.Remove(R.Profile, package);
                    }, true)), "Danger", true, null, true, true)
            )
        };
        var body = Stack(sections.ToArray());
        // The cleanup shortcut is offered only when the package has an enable issue.
        if (issue != null)
            body.Children.Add(Stack(Gap(12), Info("기존 파일 때문에 설치가 막히면 BepInEx와 모드를 모두 정리한 뒤 다시 설치할 수 있습니다.", false), Gap(8),
                LiveButton("기존 모드 정리", CleanupModsLive, "Danger", true, null, true, true)));
        ShowDialog(package.Name + (package.Version.Length > 0 ? " · v" + package.Version : ""), "모드 관리",
            new ScrollViewer { Content = body, MaxHeight = 420, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, width: 580);
        return Task.CompletedTask;
    }
}
