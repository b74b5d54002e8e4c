/*
 * Builds the pages for players, mods, backups and scheduled tasks, guards server settings against
 * edits while the server runs, and draws a live status panel. Dialog callbacks read field values
 * from `state` by key. On bad input they put an error in ModalDescription and leave the dialog
 * open. On success they change a `state` collection, hide the dialog and call Navigate so the page
 * is rebuilt. Edit guards hook preview input events so StopEditIfRunning can swallow input at the
 * moment it happens. The status panel registers an Update closure in liveBindings that redraws the
 * panel from the resolved scene.
 */
using System;
using System.Windows;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Automation;
using System.Collections.Generic;
using AlroMex.ValheimLauncher.Core; using AlroMex.ValheimLauncher.Models;
namespace AlroMex.ValheimLauncher;
public partial class MainWindow : Window
{
    /// <summary>
    /// The sample players page: role filters, one row per sample player with its manage dialog,
    /// and the add dialog in the header.
    /// </summary>
    private UIElement PlayersPage()
    {
        PageMeta("함께하는 바이킹의 접속과 권한을 관리하세요.", Btn("사용자 추가", AddPlayer, "Primary", "add-player"));
        var filters = Actions(new[] { "전체", "관리자", "허용 목록", "차단" }.Select(f => Btn(f, () => { state.PlayerFilter = f; Navigate("players"); }, state.PlayerFilter == f ? "Primary" : null)).ToArray());
        var shown = state.Players.Where(p => state.PlayerFilter == "전체" || p.Role == state.PlayerFilter).ToList();
        var rows = shown.Select(p => new UIElement[] { Stack(T(p.Name, 14, "#3C5442", true), Gap(4), T(p.Id, 11, "#87947F")), Badge(p.Role, p.Role != "차단"), T(p.Duration, 13, "#243239"), Badge(p.Online ? "접속 중" : "오프라인", p.Online), Actions(Btn("관리", () => EditPlayer(p))) });
        return Stack(Matrix(3, Mini("ONLINE", $"{OnlinePlayers} / 10"), Mini("ADMINS", $"{state.Players.Count(p => p.Role == "관리자")}명"), Mini("BANNED", $"{state.Players.Count(p => p.Role == "차단")}명")),
            Card("플레이어 · 권한 목록", "모든 목록은 샘플입니다. 실제 권한 파일을 읽지 않습니다.", Stack(filters, Gap(14), Table(new[] { "플레이어", "권한", "접속 시간", "상태", "작업" }, rows, [2, 1.1, 1, 1, 1]), shown.Count == 0 ? Info("조건에 맞는 샘플 사용자가 없습니다.", false) : Gap(0)), "\uE716"));
    }
    private void AddPlayer()
    {
        ShowDialog("권한 목록에 사용자 추가", "서버 로그 또는 게임 F2 화면의 플랫폼 ID를 사용하는 흐름입니다. 지금은 샘플만 추가합니다.", Stack(Field("표시 이름", "playerName", "", "새 바이킹"), Gap(12), Field("플랫폼 ID", "playerId", "예: Steam_DEMO_NEW", "Steam_DEMO_NEW"), Gap(12), Select("권한", "playerRole", "플레이어", "관리자", "허용 목록", "차단")), "샘플 사용자 추가", () =>
        {
            // Each value falls back to the dialog's default text when its key was never set, so an
            // untouched form submits the sample defaults.
            var name = state.Get("playerName", "새 바이킹").Trim(); var id = state.Get("playerId", "Steam_DEMO_NEW").Trim();
            // A valid ID needs an underscore and no whitespace: "Steam_DEMO_NEW" passes, while
            // "Steam DEMO" and "SteamDEMO" fail. On failure the dialog stays open with the
            // description replaced.
            if (string.IsNullOrWhiteSpace(name) || !id.Contains('_') || id.Any(char.IsWhiteSpace)) { ModalDescription.Text = "이름과 공백 없는 Platform_UserID 형식의 샘플 ID를 입력해 주세요."; return; }
            // IDs are compared by exact, case-sensitive equality, so "steam_x" and "Steam_x" are
            // treated as different players.
            if (state.Players.Any(p => p.Id == id)) { ModalDescription.Text = "이미 등록된 플랫폼 ID입니다."; return; }
            // A new player always starts offline, with the role taken from the select and
            // defaulting to 플레이어.
            state.Players.Add(new PlayerSample(name, id, state.Get("playerRole", "플레이어"), "—", false));
            // Navigating rebuilds the players page so the new row shows up after the dialog
            // closes.
            HideDialog(); Navigate("players"); ToastMessage("샘플 권한 목록에 추가했습니다.");
        }, width: 580);
    }
    /// <summary>
    /// Every button goes through SetRole, which asks for confirmation first. The block button
    /// toggles between 차단 and 플레이어 based on the role captured when the dialog opened.
    /// </summary>
    private void EditPlayer(PlayerSample player)
    {
        ShowDialog($"{player.Name} 관리", $"{player.Id} · 샘플 사용자",
            Stack(Pair("현재 권한", player.Role, "#3C5148"), Gap(12),
                Actions(Btn("관리자 지정", () => SetRole(player, "관리자")), Btn("허용 목록에 추가", () => SetRole(player, "허용 목록")), Btn("권한 해제", () => SetRole(player, "플레이어"))), Gap(12),
                Actions(Btn(player.Role == "차단" ? "차단 해제" : "차단", () => SetRole(player, player.Role == "차단" ? "플레이어" : "차단"), "Danger"))), width: 580);
    }
    private void SetRole(PlayerSample player, string role) => Confirm("권한 변경", $"{player.Name} → {role} · 샘플 권한을 변경합니다.", () =>
    {
        // IndexOf matches by value equality against the record the dialog captured. Once an entry
        // has been replaced with a different role, a second change from the same open dialog finds
        // no match and does nothing.
        var i = state.Players.IndexOf(player);
        // Blocking forces Online to false, while any other role keeps the player's previous online
        // flag.
        if (i >= 0) state.Players[i] = player with { Role = role, Online = role != "차단" && player.Online };
    });
    private UIElement ModsPage()
    {
        PageMeta("모드 구성과 의존성을 확인하는 확장 관리 화면입니다.",
            Btn("호환성 점검", () => Preview("모드 호환성 점검", "서버 버전, 로더, 의존성, 클라이언트 설치 필요 여부를 비교할 예정입니다. 현재 호환성은 미확인 상태입니다.")),
            Btn("모드 가져오기", () => Preview("모드 가져오기", "로컬 패키지 선택 → 출처·의존성·설치 위치 검토 → 적용하는 흐름입니다. 실제 파일을 읽거나 설치하지 않습니다."), "Primary"));
        // The search box writes to the "modSearch" value, and the filter below reads that value
        // back.
        var search = Input("modSearch", null); search.ToolTip = "모드 이름 검색";
        (string Key, string Name, string Scope, string Note)[] samples = { ("bepinex", "BepInExPack Valheim", "모드 로더", "설치 버전 확인 필요"), ("qol", "생활 편의 모드 · 샘플", "서버 + 클라이언트", "가상 패키지 · 미설치"), ("admin", "운영 확장 모드 · 샘플", "서버 확장", "가상 패키지 · 미설치") };
        // The filter is a case-insensitive substring match on the name. An empty search matches
        // all three samples, because every string contains the empty string.
        var shown = samples.Where(m => m.Name.Contains(state.Get("modSearch", ""), StringComparison.OrdinalIgnoreCase)).ToList();
        // Each row's toggle uses the key "mod-" plus the sample key, which is the same Flags entry
        // that the remove and vanilla actions clear.
        var rows = shown.Select(m => new UIElement[] { Stack(T(m.Name, 14, "#3C5442", true), Gap(5), T(m.Note, 11, "#87967E")), T(m.Scope, 12, "#243239"), Badge("1.0 호환성 미확인", false), Toggle("사용", "mod-" + m.Key, ""),
            Btn("상세", () => ShowDialog(m.Name, "호환성이 검증되지 않은 디자인 샘플입니다.", Stack(Pair("의존성", m.Key == "bepinex" ? "게임 런타임 확인 필요" : "BepInEx · 미확인", "#3C5148"), Pair("패키지 버전", "검증 전", "#3C5148"), Gap(12),
                Actions(Btn("설정 편집", () => Preview("모드 설정 편집", "스키마가 확인된 모드 설정을 편집하는 흐름입니다.")), Btn("업데이트", () => Preview("모드 업데이트", null)), Btn("제거", () => Confirm("모드 제거", "샘플 모드 사용 상태를 해제합니다.", () => state.Flags["mod-" + m.Key] = false), "Danger"))), "확인", width: 580)) });
        // The search button re-navigates to this page so the filter runs again. An empty result
        // adds a notice, and the vanilla action clears every sample's flag and resets the profile
        // value.
        return Stack(Info("Valheim은 공식 모드·Steam Workshop 지원이 없습니다. 1.0과 콘솔 크로스플레이 호환성을 보장하지 않습니다.", true), Gap(18),
            Card("모드 라이브러리", "BEPINEX / LOCAL PACKAGES  ·  실제 설치된 모드가 아닙니다.", Stack(Columns(search, Btn("검색", () => Navigate("mods")), 6, 1), Gap(16), Table(new[] { "모드", "적용 범위", "호환성", "사용", "작업" }, rows, [2.5, 1.2, 1.5, .8, .6]), shown.Count == 0 ? Info("검색 결과가 없습니다.", false) : Gap(0)), "\uE8A5"), Gap(18),
            Columns(Card("모드 프로필", "바닐라와 모드 구성을 구분해서 보관하세요.", Stack(Select("실행 구성", "modProfile", "바닐라 · 기본", "모드 구성 · 미검증"), Gap(16), Actions(Btn("구성 내보내기", () => Preview("모드 구성 내보내기", null)), Btn("바닐라로 전환", () => Confirm("바닐라 구성", "모든 샘플 모드 토글을 끕니다.", () => { foreach (var mod in samples) state.Flags["mod-" + mod.Key] = false; state.Values["modProfile"] = "바닐라 · 기본"; })))), "\uE8A5"),
                Card("적용 전 확인", "COMPATIBILITY FIRST", Stack(T("01   서버 버전과 로더 확인\n02   모드 의존성과 충돌 확인\n03   클라이언트 설치·크로스플레이 확인\n04   월드 백업 후 시험 기동", 13, "#71826A"), Gap(15), Btn("백업 먼저 준비하기", () => Navigate("backups"))), "\uE8A5"), 1, 1));
    }

    private UIElement BackupsPage()
    {
        // The folder preview shows whatever backupPath value is current when the button is
        // pressed.
        PageMeta("소중한 월드를 보관하고 원하는 시점으로 돌아가세요.", Btn("백업 폴더", () => Preview("백업 폴더", state.Get("backupPath", ""))), Btn("지금 백업", CreateBackup, "Primary", "create-backup"));
        // The latest-backup tile reads the first list entry because CreateBackup inserts at index
        // 0, and it falls back to 백업 없음 when the list is empty. Delete removes the row's own entry
        // after confirmation.
        return Stack(Matrix(3, Mini("RECOVERY POINTS", $"{state.Backups.Count}개의 샘플 백업"), Mini("LATEST BACKUP", state.Backups.FirstOrDefault()?.Time ?? "백업 없음"), Mini("WORLD PROTECTION", "전체 월드 + 설정")), Card("백업 보관함", "게임 자체 백업과 T2 관리 백업을 구분해서 운영할 예정입니다.", Table(new[] { "백업 시점", "월드", "크기", "상태", "작업" }, state.Backups.Select(b => new UIElement[] { Stack(T(b.Time, 14, "#3C5442", true), Gap(4), T(b.Kind, 11, "#87947F")), T(b.World, 14, "#243239"), T(b.Size, 13, "#243239"), Badge("샘플 백업", true), Actions(Btn("검증", () => Preview("백업 검증", "매니페스트, 파일 구성과 해시를 확인하는 화면입니다. 현재 백업은 실제 파일이 아닙니다.")), Btn("복원", () => RestoreBackup(b)), Btn("삭제", () => Confirm("백업 삭제", $"{b.Time} 백업을 샘플 목록에서 제거합니다.", () => state.Backups.Remove(b)), "Danger")) }), [1.7, 1.2, .8, 1, 2.1]), "\uE74E"), Gap(18),
            Columns(Card("백업 정책", "RETENTION POLICY", Stack(Matrix(2, Field("보관 기간 (일)", "retention"), Select("압축 형식", "compression", "ZIP", "폴더 복사")), Field("백업 저장 경로", "backupPath"), Gap(12), Actions(Btn("정책 저장", () => ToastMessage("백업 정책을 목업에 보관했습니다."), "Primary"), Btn("예약 설정", () => Navigate("automation")))), "\uE8A5"),
            Card("복원 절차", "확인 후 한 단계씩 진행합니다.", Stack(T("서버 중지 → 현재 월드 보호 백업 → 복원 파일 검증 → 복원 → 시험 실행", 15, "#4B6448", true), Gap(16), Info("실행 중인 서버의 파일을 그대로 덮어쓰지 않도록 설계했습니다. 목업에서도 서버 중지 후 복원 흐름을 열 수 있습니다.", true)), "\uE8A5"), 1, 1));
    }
    /// <summary>
    /// Inserting at the front keeps the list newest first. The label uses local time as HH:mm, so
    /// 2:05 PM becomes "방금 14:05".
    /// </summary>
    private void CreateBackup() => Confirm("지금 월드 백업", $"{state.CurrentWorld} 월드 전체와 서버 설정을 보관하는 흐름입니다.", () => { state.Backups.Insert(0, new BackupSample($"방금 {DateTime.Now:HH:mm}", state.CurrentWorld, "수동 백업 · 목업", "428 MB")); AddLog("SAVE", "수동 백업 예시"); });
    private void RestoreBackup(BackupSample backup)
    {
        // Restore is refused while the sample state reports a running server, and a preview is
        // shown instead of the confirmation.
        if (state.Running) { Preview("먼저 서버를 중지해 주세요", "기본 대시보드에서 서버 중지 목업을 완료한 다음 복원을 다시 선택하세요."); return; }
        // Both CurrentWorld and the "world" value are set, so pages that read either one agree on
        // the restored world.
        Confirm("월드 백업 복원", $"{backup.World} · {backup.Time} 시점으로 돌아가는 흐름입니다. 실제 파일을 쓰지 않습니다.", () => { state.CurrentWorld = backup.World; state.Values["world"] = backup.World; AddLog("SAVE", "월드 복원 예시"); });
    }
    private UIElement AutomationPage()
    {
        PageMeta("반복 작업을 예약하고 서버가 멈췄을 때의 대응을 준비하세요.", Btn("작업 추가", AddSchedule, "Primary", "add-schedule"));
        // Each delete button captures its own schedule row and removes it only after confirmation,
        // while "지금 실행" only opens a preview.
        return Stack(Card("예약 작업", "ASIA/SEOUL  /  실제 예약 엔진은 연결되지 않았습니다.", Table(new[] { "작업", "예약 시간", "상태", "관리" }, state.Schedules.Select(s => new UIElement[] { T(s.Action, 14, "#415A46", true), T(s.Time, 13, "#243239"), Badge(s.Status), Actions(Btn("지금 실행", () => Preview($"{s.Action} · 예약 실행", "저장 → 종료 → 작업 → 시작 흐름의 미리보기입니다. 실제 작업이나 스케줄러는 실행하지 않습니다.")), Btn("삭제", () => Confirm("예약 삭제", "샘플 예약 목록에서 작업을 제거합니다.", () => state.Schedules.Remove(s)))) }), [1.5, 1.3, 1.8, 1.8]), "\uE787"),
            Gap(18), Columns(Card("자동 복구", "WATCHDOG", Stack(Toggle("비정상 종료 감지", "watchdog", "예상치 못한 종료 시 복구 정책 사용"), Gap(12), Matrix(2, Select("재시도 횟수", "retry", "3회", "1회", "5회"), Select("재시도 대기", "retryDelay", "30초", "60초", "120초")), Info("사용자가 직접 중지한 서버는 자동으로 다시 시작하지 않는 방식으로 구현할 예정입니다.", false), Gap(12), Btn("장애 상황 미리보기", () => ShowDialog("서버 종료 감지 · 예시", "샘플 장애 알림입니다. 실제 서버 프로세스는 없습니다.", Stack(Pair("상태", "예상치 못한 종료 예시", "#3C5148"), Pair("재시도 정책", state.Get("retry", "3회"), "#3C5148"), Gap(12), Info("로그 보관 → 재시도 → 반복 실패 시 알림의 순서입니다.", true)), "확인", width: 580))), "\uE8A5"),
            Card("예약 실행 정책", "사람이 있는 서버를 배려하는 운영", Stack(Toggle("접속자가 없을 때만 실행", "emptyOnly", "플레이어가 있으면 다음 시점에 다시 확인"), Gap(12), Toggle("작업 전 백업", "scheduledBackup", "예약 업데이트·재시작 전 보호"), Gap(12), Toggle("완료 · 실패 알림", "scheduledNotify", "디스코드 연동 설정에 따라 전송 예정"), Gap(16), Actions(Btn("정책 저장", () => ToastMessage("자동화 정책을 목업에 반영했습니다."), "Primary"), Btn("알림 설정", () => Navigate("discord")))), "\uE8A5"), 1, 1));
    }
    private void AddSchedule() => ShowDialog("새 예약 작업", "로컬 시간 Asia/Seoul 기준의 샘플 예약입니다.", Stack(Select("작업 종류", "scheduleType", "서버 재시작", "월드 백업", "서버 업데이트", "서버 시작", "서버 중지"), Gap(12), Field("매일 실행 시각 (HH:mm)", "scheduleTime"), Gap(12), Info("저장해도 Windows나 T2 구동기에 실제 예약 작업이 등록되지 않습니다.", false)), "목업 예약 추가", () =>
    {
        // The parse requires exactly two-digit hours and minutes: "05:00" passes, while "5:00" and
        // "24:00" fail and keep the dialog open.
        if (!TimeOnly.TryParseExact(state.Get("scheduleTime", ""), "HH:mm", out _)) { ModalDescription.Text = "시간을 05:00처럼 HH:mm 형식으로 입력해 주세요."; return; }
        // The stored time label is "매일 " plus the raw text, for example "매일 05:00"; the dialog
        // closes only after a successful parse.
        state.Schedules.Add(new ScheduleSample(state.Get("scheduleType", ""), $"매일 {state.Get("scheduleTime", "")}", "샘플 · 등록됨")); HideDialog(); Navigate("automation"); ToastMessage("샘플 예약을 추가했습니다.");
    }, width: 580);


    private bool StopEditIfRunning()
    {
        // A null runtime counts as not running because of the `!= true` check, so guarded controls
        // stay editable then.
        if (runtime?.Server.Running != true) return false;
        // Returns true after showing the dialog, which tells callers to cancel the input that
        // triggered the check.
        ShowDialog("서버 종료 필요", "해당 옵션 조정을 위해서는 동작 중인 서버를 먼저 종료해주세요.", width: 580);
        return true;
    }

    private void GuardServerSetting(UIElement control, string key)
    {
        // Only keys that ServerEditPolicy marks as needing a stopped server get guarded. The
        // policy is checked once, when the control is hooked.
        if (ServerEditPolicy.RequiresStopped(key)) GuardStoppedControl(control);
    }

    private void GuardStoppedControl(UIElement control)
    {
        // Every handler checks the running state when the event fires, so one hook locks and
        // unlocks the control as the server starts and stops.
        control.PreviewMouseDown += (_, e) => { if (StopEditIfRunning()) e.Handled = true; };
        // Tab and Escape pass so focus can still move, and Ctrl+A and Ctrl+C pass so text can be
        // selected and copied. The modifier test needs Control alone, so Ctrl+Shift+A is blocked.
        control.PreviewKeyDown += (_, e) => { var allowed = (e.Key == Key.Tab || e.Key == Key.Escape || ((Keyboard.Modifiers == ModifierKeys.Control) && (e.Key == Key.A || e.Key == Key.C))); if (!allowed && StopEditIfRunning()) e.Handled = true; };
        control.PreviewTextInput += (_, e) => { if (StopEditIfRunning()) e.Handled = true; };
        // For combo boxes the mouse wheel would change the selection, so it is guarded too.
        if (control is ComboBox) control.PreviewMouseWheel += (_, e) => { if (StopEditIfRunning()) e.Handled = true; };
        // The command hook catches edits made through commands, such as paste or cut from a
        // context menu, while leaving Copy and SelectAll allowed.
        CommandManager.AddPreviewExecutedHandler(control, (_, e) => { if (ReferenceEquals(e.Command, ApplicationCommands.Copy) || ReferenceEquals(e.Command, ApplicationCommands.SelectAll)) return; if (StopEditIfRunning()) e.Handled = true; });
        // Pasting is cancelled through the DataObject pasting event as a second guard.
        DataObject.AddPastingHandler(control, (_, e) => { if (StopEditIfRunning()) e.CancelCommand(); });
        // Dropping is turned off for good, whether or not the server is running.
        control.AllowDrop = false;
    }

    private static StatusScene ResolveStatusScene(ServerSnapshot server, string operation, bool installed)
    {
        // The order of checks sets priority: a safe shutdown wins over everything else.
        if (server.State == "안전 종료 중") return new("stopped", "안전 종료 중", "월드를 저장하고 문을 닫고 있습니다.", "◷", true);
        // Install or update work shows only while the server is stopped. For example, a stopped
        // server with operation "서버 업데이트" gives installing, "업데이트 중".
        var work = !server.Running && operation is "서버 설치·검증" or "서버 업데이트" or "예약 서버 업데이트";
        if (work) return new("installing", operation == "서버 설치·검증" ? "설치 · 검증 중" : "업데이트 중", "상세 진행 상황은 콘솔에서 확인하세요.", "↓", true);
        // An error, or a state text that contains 로그 확인, outranks the normal running and stopped
        // scenes.
        if (server.Error is not null || server.State.Contains("로그 확인")) return new("stopped", "서버 확인 필요", server.Error ?? server.State, "!", false);
        // A running server counts as fully up only when its state is exactly 접속 준비 완료; any other
        // running state shows as busy preparation with the raw state as the hint.
        if (server.Running) return server.State == "접속 준비 완료" ? new("running", "서버 가동 중", "접속 준비 완료 · 모험에 초대하세요.", "▶", false) : new("installing", "서버 준비 중", server.State, "◷", true);
        return installed ? new("stopped", "서버 중지", "서버를 시작하면 모험의 문이 열립니다.", "■", false) : new("installing", "서버 설치 필요", "빠른 작업의 ‘서버 설치’부터 시작하세요.", "↓", false);
    }

    private DrawingImage StatusIcon(StatusScene scene)
    {
        // The ◷ symbol means stopping only for the shutdown scene, which is the one with Art
        // "stopped"; any other ◷ means starting.
        var key = scene.Symbol switch { "!" => "StatusError", "◷" => scene.Art == "stopped" ? "StatusStopping" : "StatusStarting", "▶" => "StatusRunning", "↓" => "StatusInstalling", _ => "StatusStopped" };
        var image = (DrawingImage)FindResource(key);
        // Freezing makes the looked-up drawing read-only, and the check skips it when an earlier
        // call already froze it.
        if (!image.IsFrozen) image.Freeze();
        return image;
    }

    private UIElement LiveServerIllustration(Func<StatusScene>? source = null, bool compact = false)
    {
        // The default source, StatusPanel.CurrentScene, reads the live runtime through R, so a call
        // without a source needs runtime to be set.
        source ??= new StatusPanel { window = this }.CurrentScene;
        var art = new Image { Width = 40, Height = 40, Stretch = Stretch.Uniform }; AutomationProperties.SetAutomationId(art, "server-state-art");
        var iconTile = new Border { Width = 58, Height = 58, CornerRadius = new(12), BorderBrush = B("#D8D9C9"), BorderThickness = new(1), Child = art, Background = B("#EEF0E8"), VerticalAlignment = VerticalAlignment.Center };
        var title = T("", 21, "#263F36", true); AutomationProperties.SetAutomationId(title, "server-state-title");
        var hint = T("", 12, "#778078"); hint.TextWrapping = TextWrapping.Wrap;
        var text = Stack(title, Gap(7), hint); text.Margin = new(18, 0, 0, 0); text.VerticalAlignment = VerticalAlignment.Center;
        // The first column is fixed at 58 to fit the icon tile, and the text takes the rest. The
        // height is 76 in compact mode and 94 otherwise.
        var inner = new Grid { Height = compact ? 76 : 94 }; inner.ColumnDefinitions.Add(new() { Width = new(58) }); inner.ColumnDefinitions.Add(new()); inner.Children.Add(iconTile); Grid.SetColumn(text, 1); inner.Children.Add(text);
        // The progress bar spans both columns along the bottom edge and ignores hit testing, so it
        // never blocks clicks.
        var progress = new ProgressBar { Height = 2, IsIndeterminate = true, Foreground = B("#AA9463"), Background = Brushes.Transparent, VerticalAlignment = VerticalAlignment.Bottom, IsHitTestVisible = false }; Grid.SetColumnSpan(progress, 2); inner.Children.Add(progress);
        var frame = new Border { Child = inner }; AutomationProperties.SetAutomationId(frame, "server-state-panel");
        StatusScene? previous = null;
        void Update()
        {
            // The redraw is skipped only when the source returns the very same object. The default
            // source builds a new scene on every call, so it always redraws.
            var scene = source(); if (ReferenceEquals(previous, scene)) return; previous = scene;
            // Any Art value not listed falls through to the green background.
            iconTile.Background = scene.Art switch { "installing" => B("#F2E9D8"), "warning" => B("#F8E5E0"), "stopped" => B("#EDEEE7"), _ => B("#DDE7DD") };
            art.Source = StatusIcon(scene); art.Tag = scene.Art + ":" + scene.Symbol; AutomationProperties.SetName(art, scene.Title + " · " + scene.Hint); title.Text = scene.Title; hint.Text = scene.Hint; progress.Visibility = scene.Busy ? Visibility.Visible : Visibility.Collapsed;
        }
        // The first Update fills the panel before it is returned, and the closure is added to
        // liveBindings so running that list redraws the panel.
        Update(); liveBindings.Add(Update); return frame;
    }
}
