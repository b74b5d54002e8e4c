/*
 * Builds the live pages of the main window (players and permissions, mod settings, modpacks,
 * backups and scheduled jobs) on top of a LauncherRuntime reached through R. Page builders create
 * controls with LiveButton and LiveText, which add refresh delegates to liveBindings. RefreshLive
 * runs those delegates on every timer tick, so enabled states and texts follow the server. Every
 * button action goes through UiAsync, which checks the license, runs the action, rebuilds the page
 * and turns exceptions into dialogs. Settings are edited in the state draft, which LoadDraft fills
 * from R.Profile and SaveLiveAsync writes back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Win32;
using AlroMex.ValheimLauncher.Core;

namespace AlroMex.ValheimLauncher;

public partial class MainWindow : Window
{
    /// <summary>
    /// Merges the permission lists with display names stored in the profile, filters them by search
    /// text and role, and renders them as a table.
    /// </summary>
    private UIElement LivePlayers()
    {
        PageMeta("기본 서버 권한 목록 · Platform_UserID 사용", LiveButton("목록 새로고침", () => Task.CompletedTask), LiveButton("플레이어 추가", () => EditPermission(null), "Primary", true, null, true, true));
        var searchBox = Input("playerSearch"); searchBox.Width = 250;
        // Keys the entries by Id, so each Id may appear only once, because ToDictionary throws on
        // a duplicate key.
        var entries = R.Permissions.List(R.Profile).ToDictionary(p => p.Id);
        // Strips the seven-character "player:" prefix, so "player:Steam_1" gives "Steam_1". TryAdd
        // keeps any existing list entry and adds a no-permission entry only for players who have a
        // name but are on no list.
        foreach (var id in R.Profile.Values.Keys.Where(k => k.StartsWith("player:")).Select(k => k[7..])) entries.TryAdd(id, new PermissionEntry(id, false, false, false));
        // Searches the Id joined with the display name, ignoring case. A filter value other than
        // the four labels matches nobody.
        var filtered = entries.Values.Where(e => (e.Id + R.Profile.Get("player:" + e.Id)).Contains(state.Get("playerSearch"), StringComparison.OrdinalIgnoreCase)
            && (state.PlayerFilter == "전체" || (state.PlayerFilter == "관리자" && e.Admin) || (state.PlayerFilter == "허용 목록" && e.Permitted) || (state.PlayerFilter == "차단" && e.Banned))).ToArray();
        // Marks the active filter with the Primary style. Clicking a filter only sets it, and the
        // default refresh in UiAsync rebuilds the page with the new filter.
        var filterButtons = Actions(new[] { "전체", "관리자", "허용 목록", "차단" }.Select(f => LiveButton(f, () => { state.PlayerFilter = f; return Task.CompletedTask; }, state.PlayerFilter == f ? "Primary" : null)).ToArray());
        // Falls back to a generic label when no display name is stored, and shows "플레이어" when
        // Roles is empty.
        var cells = filtered.Select(p => new UIElement[] { Stack(T(R.Profile.Get("player:" + p.Id, "등록 사용자"), 14, "#38523F", true), T(p.Id, 11, "#243239", false)), T(p.Roles.Length > 0 ? p.Roles : "플레이어", 12, "#243239", false), LiveButton("권한 관리", () => EditPermission(p), null, true, null, true, true) });
        // The search button's action does nothing by itself, but UiAsync re-navigates afterwards,
        // so the table is rebuilt with the current search text. Export uses the role's file name
        // from PermissionService.Files as the suggested file name.
        return Stack(Card("플레이어 · 권한 목록", "관리자 · 허용 목록 · 차단 목록", Stack(filterButtons, Gap(), Columns(searchBox, LiveButton("검색", () => Task.CompletedTask), 5, 1), Gap(), filtered.Length == 0 ? Info("등록된 권한이 없습니다. 게임 내 F2 화면에서 확인한 ID를 추가하세요.", false) : Table(["플랫폼 ID", "권한", "작업"], cells, [2.4, 1.8, 2]), Gap(14), LiveText(() => "로그에서 확인한 접속 인원: " + (R.Server.Snapshot.Players?.ToString() ?? "확인되지 않음"), 14, "#354F45"), Gap(), Info("허용 목록에 한 명이라도 등록하면 목록에 있는 사람만 입장할 수 있습니다. 파일 편집은 서버 종료 후 적용하고 다시 시작하세요.", true)), "\uE8A5"), Gap(18), Card("목록 가져오기 · 내보내기", "PERMISSIONS", Stack(Select("목록", "permissionRole", ["관리자", "허용 목록", "차단"]), Gap(), Actions(LiveButton("TXT 가져오기", async () => { if (PickFile("권한 목록|*.txt") is { } file) await R.MutateProAsync("권한 목록 가져오기", ct => { R.Permissions.Import(R.Profile, state.Get("permissionRole", "관리자"), file); return Task.CompletedTask; }); }, null, true, null, true, true), LiveButton("TXT 내보내기", async () => { var role = state.Get("permissionRole", "관리자"); if (SaveFile(PermissionService.Files[role], "권한 목록|*.txt") is { } target) await File.WriteAllLinesAsync(target, R.Permissions.Read(R.Profile, role)); }, null, true))), "\uE8A5"));
    }

    /// <summary>
    /// Opens the add/edit dialog and returns at once; the save runs later, from the dialog's
    /// confirm callback. A null entry means a new player, so the Id box is editable only then.
    /// </summary>
    private Task EditPermission(PermissionEntry? entry)
    {
        var id = new TextBox { Text = entry?.Id ?? "", IsReadOnly = entry is not null };
        var name = new TextBox { Text = entry is null ? "" : R.Profile.Get("player:" + entry.Id) };
        var admin = new CheckBox { Content = "관리자", IsChecked = entry?.Admin == true, Margin = new Thickness(0, 9, 0, 9) };
        var permitted = new CheckBox { Content = "허용 목록", IsChecked = entry?.Permitted == true, Margin = new Thickness(0, 9, 0, 9) };
        var banned = new CheckBox { Content = "차단", IsChecked = entry?.Banned == true, Margin = new Thickness(0, 9, 0, 9) };
        foreach (UIElement element in new UIElement[] { id, name, admin, permitted, banned }) GuardStoppedControl(element);
        ShowDialog("플레이어 권한", "Platform_UserID · 예: Steam_7656119…", Stack(FieldShell("표시 이름", name), Gap(), FieldShell("플랫폼 ID", id), admin, permitted, banned), "저장", () =>
        {
            // Reads the Id before HideDialog so the value is captured before the dialog is hidden.
            var value = id.Text.Trim(); HideDialog();
            UiAsync(() => R.MutateProAsync("플레이어 권한 저장", ct =>
            {
                // Validates before any write, so an invalid Id changes neither the name nor any
                // list.
                PermissionService.ValidateId(value);
                // Saves the display name first; the three Set calls then add or remove the Id from
                // each list according to its box.
                R.Profile.Values["player:" + value] = name.Text.Trim();
                R.Permissions.Set(R.Profile, "관리자", value, admin.IsChecked == true);
                R.Permissions.Set(R.Profile, "허용 목록", value, permitted.IsChecked == true);
                R.Permissions.Set(R.Profile, "차단", value, banned.IsChecked == true);
                // Mirrors the name into the draft so that a later SaveLiveAsync from state.Values
                // does not drop it.
                state.Values["player:" + value] = name.Text.Trim();
                return Task.CompletedTask;
            }), false, true);
        });
        return Task.CompletedTask;
    }

    private async Task EditModConfig(string file)
    {
        // Limits files to 1,000,000 bytes. The IOException reaches UiAsync, which shows it as an
        // error dialog.
        if (new FileInfo(file).Length > 1_000_000) throw new IOException("1MB가 넘는 설정 파일은 외부 편집기에서 확인하세요.");
        var editor = new TextBox { Text = await File.ReadAllTextAsync(file), AcceptsReturn = true, AcceptsTab = true, Height = 350, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, FontFamily = new FontFamily("Consolas"), FontSize = 12 };
        GuardStoppedControl(editor);
        ShowDialog(Path.GetFileName(file), "서버를 중지한 상태에서 저장하세요.", editor, "저장", () =>
        {
            var content = editor.Text; HideDialog();
            // Captures the text before hiding the dialog. SafeFiles.NoLinks runs before
            // SafeFiles.AtomicText, so a failed check stops the write.
            UiAsync(() => R.MutateProAsync("모드 설정 저장", ct => { SafeFiles.NoLinks(file); SafeFiles.AtomicText(file, content); return Task.CompletedTask; }), false, true);
        }, 580);
    }

    /// <summary>
    /// Cancelling the file picker yields null, and nothing runs.
    /// </summary>
    private async Task ExportModpack() { if (SaveFile("Valheim-modpack.zip", "모드팩|*.zip") is { } path) await R.MutateProAsync("모드팩 내보내기", ct => R.Mods.ExportPackAsync(R.Profile, path, ct)); }
    private async Task ImportModpack() { if (PickFile("T2 모드팩|*.zip") is { } path) await R.MutateProAsync("모드팩 가져오기", ct => R.Mods.ImportPackAsync(R.Profile, path, ct)); }

    private UIElement LiveBackups()
    {
        // The "지금 백업" button is a pro action and is enabled only while the server is stopped.
        PageMeta("전체 저장 데이터 · SHA-256 무결성 검사 · 복원 전 원본 보존", LiveButton("ZIP 가져오기", async () => { if (PickFile("T2 백업 ZIP|*.zip") is { } path) await R.MutateProAsync("외부 백업 가져오기", ct => R.Backups.ImportAsync(R.Profile, path, ct), false); }, null, true), LiveButton("폴더 열기", () => OpenLocation(R.Profile.PathValue("backupPath"))), LiveButton("지금 백업", () => ConfirmLive("월드 백업", "중지된 서버의 전체 저장 데이터를 백업합니다.", () => R.BackupAsync("수동 백업")), "Primary", true, null, true, true));
        var items = R.Backups.List(R.Profile);
        // Each row offers verify (the result is shown as a toast), restore and delete. Restore and
        // delete run only after a confirmation dialog.
        var rows = items.Select(b => new UIElement[] { Stack(T(b.Manifest.Created.ToString("yyyy.MM.dd HH:mm"), 13, "#243239", false), T(b.Manifest.Kind, 11, "#243239", false)), T(b.Manifest.World, 13, "#243239", false), T(SafeFiles.FormatBytes(b.Size), 14, "#243239", false), Actions(LiveButton("검증", new BackupActions { backup = b, window = this }.VerifyAsync, null, true), LiveButton("복원", new BackupActions { backup = b, window = this }.RestoreAsync, null, true, null, true, true), LiveButton("삭제", new BackupActions { backup = b, window = this }.DeleteAsync, null, true)) });
        // With no backups, the table is replaced by a hint. The retention action goes through
        // ConfirmLive before ApplyRetention runs.
        return Stack(Card("백업 기록", "월드 · 권한 파일 · 저장 데이터 전체", items.Count == 0 ? Info("아직 백업이 없습니다. 서버를 실행하거나 월드를 가져온 뒤 첫 백업을 만들어주세요.", false) : Table(["시점 · 유형", "월드", "크기", "작업"], rows, [2, 1.2, .8, 2.4]), "\uE8A5"), Gap(18), Columns(Card("백업 정책", "BACKUP POLICY", Stack(LivePath("백업 폴더", "backupPath", true), Gap(), Matrix(2, Field("보관 기간 · 일", "retention"), Select("보관 형식", "compression", ["ZIP", "폴더"])), Actions(LiveButton("정책 저장", SaveLiveAsync, "Primary", true), LiveButton("기간 지난 백업 정리", () => ConfirmLive("백업 정리", "가장 최근 백업은 유지하고 보관 기간이 지난 백업을 trash로 이동합니다.", () => R.MutateProAsync("백업 정리", ct => { R.Backups.ApplyRetention(R.Profile); return Task.CompletedTask; }, false)), null, true))), "\uE8A5"), Card("복원 · 외부 보관", "백업 자체를 검증한 후 복원합니다.", Stack(Info("다른 PC의 T2 백업은 ZIP 가져오기로 검증·등록한 후 복원하세요. 복원 후 이전 저장 폴더도 .before-restore 이름으로 남습니다.", false), Gap(), LiveButton("백업 보관함 열기", () => OpenLocation(Path.Combine(R.Profile.PathValue("backupPath"), "trash"))), Gap(), LiveButton("예약 백업 설정", () => { Navigate("automation"); return Task.CompletedTask; }, null, false, null, false)), "\uE8A5"), 1, 1));
    }

    private UIElement LiveAutomation()
    {
        PageMeta("구동기가 켜져 있는 동안 실행 · 한국 표준시 · 매일 한 번", LiveButton("예약 추가", AddLiveSchedule, "Primary", true));
        // Enabled is flipped on the schedule object itself inside the mutation. "지금 실행" needs a
        // stopped server only for backup, update and start jobs.
        var rows = R.Profile.Schedules.Select(s => new UIElement[] { T(s.Action, 14, "#243239", false), T(s.Time + " 매일", 13, "#243239", false), T(s.LastResult, 12, "#243239", false), Actions(LiveButton(s.Enabled ? "끄기" : "켜기", () => R.MutateProAsync("예약 사용 변경", ct => { s.Enabled = !s.Enabled; return Task.CompletedTask; }, false), null, true), LiveButton("지금 실행", () => ConfirmLive("예약 작업 실행", s.Action + " 작업을 지금 실행합니다.", () => R.ExecuteScheduleAsync(s)), null, true, null, true, s.Action is "월드 백업" or "서버 업데이트" or "서버 시작"), LiveButton("삭제", () => R.MutateProAsync("예약 삭제", ct => { R.Profile.Schedules.Remove(s); return Task.CompletedTask; }, false), null, true)) });
        return Stack(Card("예약 작업", "SCHEDULE", R.Profile.Schedules.Count == 0 ? Info("예약이 없습니다. 백업·재시작·업데이트 시간을 추가하세요.", false) : Table(["작업", "시간", "최근 결과", "작업"], rows, [1.5, 1, 2.1, 2.4]), "\uE8A5"), Gap(18), Columns(Card("자동 복구", "WATCHDOG", Stack(Toggle("비정상 종료 후 다시 시작", "watchdog"), Gap(), Matrix(2, Select("재시도 횟수", "retry", ["3", "1", "5"]), Select("재시도 간격 · 초", "retryDelay", ["30", "60", "120"])), Info("직접 중지한 서버는 다시 시작하지 않습니다. 반복 실패는 콘솔에 기록합니다.", false), Gap(), LiveButton("복구 정책 저장", SaveLiveAsync, "Primary", true)), "\uE8A5"), Card("예약 실행 정책", "AUTOMATION POLICY", Stack(Toggle("접속 인원이 0명일 때 실행", "emptyOnly", "확인 불가·접속자 있음: 해당 분에 대기, 이후 건너뜀"), Gap(), Toggle("업데이트 · 재시작 전 백업", "scheduledBackup"), Gap(), Toggle("예약 완료 알림", "scheduledNotify", "디스코드 Webhook 설정 필요"), Gap(), LiveButton("정책 저장", SaveLiveAsync, "Primary", true)), "\uE8A5"), 1, 1));
    }

    private Task AddLiveSchedule()
    {
        // The action list starts on the first entry, so SelectedItem is never null when the dialog
        // is confirmed.
        var action = new ComboBox { ItemsSource = new[] { "월드 백업", "서버 시작", "서버 중지", "서버 재시작", "서버 업데이트" }, SelectedIndex = 0 };
        var time = new TextBox { Text = "03:00" };
        ShowDialog("예약 추가", "한국 표준시 · 24시간 HH:mm", Stack(action, Gap(), time), "추가", () =>
        {
            var value = time.Text; var selected = (string)action.SelectedItem!; HideDialog();
            UiAsync(() => R.MutateProAsync("예약 추가", ct =>
            {
                // Accepts only two-digit 24-hour input: "03:00" passes, but "3:00" and "3:00 PM"
                // are rejected.
                if (!TimeOnly.TryParseExact(value, "HH:mm", out _)) throw new InvalidDataException("시간을 HH:mm으로 입력하세요.");
                // Compares only with enabled schedules, using exact string match, so a disabled
                // job at "03:00" does not block a new one at that time.
                if (R.Profile.Schedules.Any(s => s.Time == value && s.Enabled)) throw new InvalidDataException("같은 시각의 예약이 있습니다. 작업이 겹치지 않도록 다른 시간을 선택하세요.");
                R.Profile.Schedules.Add(new() { Action = selected, Time = value });
                return Task.CompletedTask;
            }, false), false, true);
        }, 580); return Task.CompletedTask;
    }

    /// <summary>
    /// Throws if InitializeLive has not yet created the runtime.
    /// </summary>
    private LauncherRuntime R => runtime ?? throw new InvalidOperationException("실행 서비스가 없습니다.");
    /// <summary>
    /// Creates the runtime, loads the draft and clears the state lists before the first refresh.
    /// </summary>
    private void InitializeLive(string? root)
    {
        // Uses LocalApplicationData\TalsaNex as the data root when no root is given.
        runtime = new LauncherRuntime(root ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalsaNex"), Environment.ProcessPath);
        LoadDraft(); Title = "TalsaNex · 전용 서버 구동기"; VersionLabel.Text = "v1.0"; EditionLabel.Text = "BASIC"; PageModeLabel.Text = "LIVE"; ModalEditionLabel.Text = "TALSANEX / SERVER MANAGER";
        state.Worlds.Clear(); state.Players.Clear(); state.Backups.Clear(); state.Schedules.Clear(); state.Logs.Clear();
        // The timer and the background work start only on Loaded, so no refresh runs before the
        // window exists.
        liveTimer.Tick += (_, _) => RefreshLive(); Loaded += (_, _) => { liveTimer.Start(); R.StartBackground(); RefreshLive(); }; Closing += LiveClosing;
    }

    /// <summary>
    /// Replaces the draft with the profile's current values and flags, and reads the running and
    /// installed status.
    /// </summary>
    private void LoadDraft()
    {
        state.Values.Clear(); foreach (var pair in R.Profile.Values) state.Values[pair.Key] = pair.Value;
        state.Flags.Clear(); foreach (var pair in R.Profile.Flags) state.Flags[pair.Key] = pair.Value;
        // Defaults followInstallPaths to true only when the profile has no value for it.
        state.Flags.TryAdd("followInstallPaths", true);
        state.CurrentWorld = R.Profile.Get("world"); state.Running = R.Server.Running; state.Installed = SteamInstaller.IsInstalled(R.Profile.PathValue("install"));
    }

    /// <summary>
    /// Builds a profile from the draft without touching R.Profile. The dictionaries are copied, so
    /// later draft edits do not change the result.
    /// </summary>
    private ServerProfile Draft()
    {
        var result = R.Profile.Clone();
        result.Values = new(state.Values); result.Flags = new(state.Flags); InstallationStorage.Resolve(R.Profile, result);
        return result;
    }

    private async Task SaveLiveAsync()
    {
        // Reloads the draft after saving so that state matches what the runtime stored.
        await R.SaveDraftAsync(state.Values, state.Flags); LoadDraft(); ToastMessage("설정을 저장했습니다. 서버 옵션은 다음 시작 시 적용됩니다.");
    }

    /// <summary>
    /// Updates the footer and edition label, then runs every live binding. Before the runtime
    /// exists it does nothing.
    /// </summary>
    private void RefreshLive()
    {
        if (runtime is null) return;
        FooterStatus.Text = "●  " + (R.OperationName ?? R.Server.Snapshot.State) + "   ·   " + R.Profile.Label;
        var changed = state.ProActive != R.LicenseActive; state.ProActive = R.LicenseActive; UpdateProHeader(false);
        EditionLabel.Text = state.ProActive ? "PRO" : "BASIC";
        // When license activity changes, a deactivation closes any open dialog and the page is
        // rebuilt. It returns early because the old bindings belong to the page being replaced.
        if (changed) { if (!state.ProActive) HideDialog(); Navigate(page); return; }
        // Takes a snapshot, so bindings added during the loop do not break the enumeration.
        foreach (var update in liveBindings.ToArray()) update();
    }

    /// <summary>
    /// Sets the text once now and re-evaluates it on every refresh.
    /// </summary>
    private System.Windows.Controls.TextBlock LiveText(Func<string> value, double size = 14, string color = "#354F45", bool bold = false)
    { var text = T(value(), size, color, bold); liveBindings.Add(() => text.Text = value()); return text; }

    /// <summary>
    /// Builds a button whose enabled state and tooltip are recomputed on every refresh.
    /// </summary>
    private Button LiveButton(string label, Func<Task> action, string? style = null, bool pro = false, Func<bool>? enabled = null, bool refresh = true, bool requiresStopped = false)
    {
        // Treats every button on a pro page as a pro action.
        pro = pro || IsProPage(page);
        // The click goes through ButtonBinding: a stop-requiring action first meets the running-server
        // guard, then UiAsync runs it and catches and shows all errors itself.
        var button = Btn(label, new ButtonBinding { window = this, action = action, pro = pro, refresh = refresh, requiresStopped = requiresStopped }.Click, style);
        void Sync()
        {
            // A stop-requiring button is enabled only while no server process runs, as the core's
            // RequireStopped checks: stopped or exited after a crash, not starting or stopping.
            var canRun = !requiresStopped || !R.Server.Running;
            button.IsEnabled = canRun && (enabled?.Invoke() ?? true);
            button.ToolTip = pro ? "활성화 후 무료 기간 중 1회 사용할 수 있습니다." : null;
        }
        // Syncs once immediately so the first render is correct before the next tick.
        Sync(); liveBindings.Add(Sync); return button;
    }

    /// <summary>
    /// Runs one action and turns its outcome into UI. Cancellation shows a toast, a running server
    /// shows a stop request, and other errors show a redacted message.
    /// </summary>
    private async Task UiAsync(Func<Task> action, bool pro = false, bool refresh = true)
    {
        try
        {
            // Without an active license, a pro action opens activation instead of running.
            if (pro && !R.LicenseActive) { Activation_Click(this, new RoutedEventArgs()); return; }
            await action();
            // Skips re-navigation while a modal is visible, so a dialog the action opened stays on
            // screen. The finally block refreshes on every path, including failures.
            if (Modal.Visibility != Visibility.Visible && refresh) Navigate(page);
        }
        catch (OperationCanceledException) { ToastMessage("작업을 취소했습니다."); }
        catch (ServerMustBeStoppedException) { ShowDialog("서버 종료 필요", "해당 옵션 조정을 위해서는 동작 중인 서버를 먼저 종료해주세요."); }
        catch (Exception exception) { ShowDialog("작업을 완료하지 못했습니다", R.Redact(exception.Message), Info("콘솔 · 진단에서 기록과 현재 서버 상태를 확인할 수 있습니다.", true)); }
        finally { RefreshLive(); }
    }
}
