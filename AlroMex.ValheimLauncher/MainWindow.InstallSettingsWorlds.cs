/*
 * Builds the control panel's pages in code: the log console, the live dashboard, server
 * installation and rollback, the setup wizard, settings, and world and profile management. Most
 * buttons edit the draft in `state.Values` or go through `R` calls. The button then re-renders the
 * current page with `Navigate` or reloads the draft with `LoadDraft`, so what is shown always
 * comes from the current state. Changes to `R.Configuration.Profiles` and to the active profile's
 * values run inside `R.MutateProAsync` callbacks. Dialogs share one overlay, which `ShowDialog`
 * opens and `HideDialog` closes; the setup wizard swaps that overlay's body in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Core = AlroMex.ValheimLauncher.Core;
using AlroMex.ValheimLauncher.Core;
using AlroMex.ValheimLauncher.Models;

namespace AlroMex.ValheimLauncher;

public partial class MainWindow
{
    /// <summary>
    /// Renders the sample log console. It rebuilds its filter buttons and list from
    /// `state.LogFilter`, the `logSearch` value and `state.Logs` each time the page is shown.
    /// </summary>
    private UIElement ConsolePage()
    {
        PageMeta("서버 로그를 읽고 연결 문제의 원인을 살펴보세요.",
            Btn("로그 내보내기", () => Preview("로그 내보내기", "기간·레벨 선택 → 개인정보 마스킹 → 파일로 저장하는 흐름입니다.")),
            Btn("진단 리포트", () => Preview("진단 리포트", "앱·서버 버전, 설정 유효성, 설치 경로, 최근 오류를 묶어 보여주는 화면입니다. 비밀번호와 Webhook은 제외할 예정입니다."), "Primary"));
        // Each filter button stores its label as the filter and re-navigates to the console, so
        // the page is rebuilt with the matching button drawn as "Primary".
        var filters = Actions(new[] { "전체", "INFO", "WARN", "PLAYER", "SAVE" }.Select(f => Btn(f, () => { state.LogFilter = f; Navigate("console"); }, state.LogFilter == f ? "Primary" : null)).ToArray());
        var search = Input("logSearch", null); search.Width = 195; search.ToolTip = "로그 내용 검색";
        var searchActions = Actions(Btn("검색", () => Navigate("console")));
        searchActions.Children.Insert(0, search);
        // "전체" skips the level test. The search is a case-insensitive substring match, and an
        // empty search string matches every message. Example: filter "WARN" with search "save"
        // keeps only WARN entries whose message contains "Save", "SAVE" or "save".
        var logs = state.Logs.Where(l => (state.LogFilter == "전체" || l.Level == state.LogFilter) && l.Message.Contains(state.Get("logSearch", ""), StringComparison.OrdinalIgnoreCase)).ToList();
        var list = new StackPanel();
        foreach (var l in logs)
        {
            // `PadRight(6)` gives every level the same width so the messages line up: "INFO"
            // becomes "INFO  ", while "PLAYER" is already six characters. WARN and SAVE each get
            // their own colour, and every other level shares a third.
            var row = T($"{l.Time}   [{l.Level.PadRight(6)}]   {l.Message}", 12, l.Level == "WARN" ? "#DABC76" : l.Level == "SAVE" ? "#8FC398" : "#B0C3B6", false);
            row.FontFamily = new FontFamily("Consolas, Malgun Gothic"); row.Margin = new Thickness(0, 8, 0, 8);
            list.Children.Add(row);
        }
        // When no entry passes the filter and search, this placeholder stands in for the list.
        if (logs.Count == 0) list.Children.Add(T("검색 조건에 맞는 샘플 로그가 없습니다.", 13, "#97AC9B", false));
        var scroll = new ScrollViewer { Content = list, Height = 240, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // "샘플 로그 추가" appends an INFO entry and re-navigates so it appears at once. "화면 비우기" clears
        // `state.Logs` only after the `Confirm` dialog accepts.
        var console = Card("서버 콘솔", "SAMPLE OUTPUT  /  실제 서버 출력이 아닙니다.", Stack(
            Columns(filters, searchActions, 1.7, 1), Gap(15),
            Box(scroll, "#14292D", 18), Gap(13), Actions(Btn("샘플 로그 추가", () => { AddLog("INFO", "상태 확인 예시 · 사용자 요청"); Navigate("console"); }), Btn("화면 비우기", () => Confirm("콘솔 비우기", "현재 샘플 로그 목록을 비웁니다.", () => state.Logs.Clear())))),
            "\uE756");
        var troubles = Card("자주 발생하는 문제", "TROUBLESHOOTING", Stack(
            Actions(Btn("버전 불일치", () => Preview("버전 불일치", "클라이언트와 서버를 같은 채널로 업데이트하고 실제 빌드 번호를 비교합니다.")), Btn("서버가 안 보여요", () => Navigate("settings"))),
            Gap(12),
            Actions(Btn("월드 로딩 실패", () => Preview("월드 로딩 실패", "저장 경로, 월드 이름, 저장 형식과 읽기 권한을 확인하고 원본 보존 후 복사본으로 진단합니다.")), Btn("모드 충돌", () => Navigate("mods"))),
            Gap(14), Info("비밀번호·개인 ID·Webhook을 숨긴 진단 자료를 만들 예정입니다.")), "\uE8A5");
        return Stack(console, Gap(18), troubles);
    }

    /// <summary>
    /// The header shows the profile label joined to its "world" value; an unset world gives an
    /// empty middle part.
    /// </summary>
    private UIElement LiveDashboard()
    {
        PageMeta(R.Profile.Label + " · " + R.Profile.Get("world", "") + " · 코드 접속 기본",
            LiveButton("프로필 전환", () => { Navigate("worlds"); return System.Threading.Tasks.Task.CompletedTask; }, null, false, null, false, false),
            LiveButton("실행 인수", CommandLive, null, false, null, false, false),
            LiveButton("설정 저장", SaveLiveAsync, "Primary", false, null, true, true));
        // The controls column and the terminal column are sized by the relative weights 0.88 and
        // 1.12.
        return Columns(LiveDashboardControls(), LiveDashboardTerminal(), 0.88, 1.12);
    }

    /// <summary>
    /// Builds the install and update page. The installed state and build shown here are read from
    /// the draft's "install" path each time the page renders.
    /// </summary>
    private UIElement LiveInstall()
    {
        // In the version check, log lines from `CheckUpdateAsync` go to the server log as
        // "INSTALL". The returned text is captured in `result` and shown in the detail dialog only
        // after `ExecuteAsync` completes.
        PageMeta("Valve SteamCMD · 전용 서버 App 896660",
            LiveButton("초기 설정 마법사", LiveSetupWizard, null, false, null, true, true),
            LiveButton("버전 확인", async () => { var result = ""; await R.ExecuteAsync("업데이트 확인", async ct => result = await R.Installer.CheckUpdateAsync(Draft(), l => R.Server.AddLog("INSTALL", l), ct), default); await Detail("서버 버전", result); }, null, false, null, true, false));
        // "설치시작" saves the draft, installs, then opens the firewall setup, in that order. "기존 설치
        // 연결" throws before saving when the folder holds no install, so nothing is saved for a
        // wrong folder.
        var install = Card("전용 서버 설치", "기존 설치 폴더를 연결하거나 새로 설치하세요.", Stack(
            LivePath("서버 설치 폴더  (한국어 폴더명은 사용할 수 없습니다)", "install", true), Gap(14),
            WorldSelect("Steam 브랜치", "branch", new[] { new Core.WorldChoice("public", "public (기본 값)"), new Core.WorldChoice("public-test", "public-test") }, state.Get("branch", "public"), value => state.Values["branch"] = value), Gap(16),
            Pair("설치 상태", Core.SteamInstaller.IsInstalled(Draft().PathValue("install")) ? "설치됨" : "설치 필요"), Pair("설치 빌드", Core.SteamInstaller.InstalledBuild(Draft().PathValue("install"))), Gap(12),
            Matrix(2, LiveButton("설치시작", async () => { await SaveLiveAsync(); await R.InstallAsync(); await ShowFirewallSetupAsync(); }, "Primary", false, null, true, true),
                LiveButton("기존 설치 연결", async () => { if (!Core.SteamInstaller.IsInstalled(Draft().PathValue("install"))) throw new IOException("valheim_server.exe와 데이터 폴더를 찾지 못했습니다."); await SaveLiveAsync(); await ShowFirewallSetupAsync(); }, null, false, null, true, true)),
            Info("서버 프로그램은 Valve에서 내려받습니다. 게임 플레이에는 각 플레이어의 Valheim이 필요합니다.")), "\uE8A5");
        // The update runs only after `ConfirmLive` accepts, and it saves the draft before calling
        // `UpdateAsync`. The archive button opens "server-snapshots" under `R.Store.Root`.
        var update = Card("업데이트 · 되돌리기", "업데이트 전 월드와 서버 프로그램을 보존합니다.", Stack(
            Toggle("업데이트 전 월드 백업", "backupBeforeUpdate"), Gap(12), Info("서버를 종료한 뒤 업데이트하세요. 프로그램 사본은 구동기 데이터 폴더에 보존합니다."), Gap(16),
            LiveButton("백업 후 서버 업데이트", () => ConfirmLive("서버 업데이트", "설치 프로그램의 사본을 만든 뒤 Steam 업데이트를 적용합니다.", async () => { await SaveLiveAsync(); await R.UpdateAsync(); }), "Primary", false, null, true, true), Gap(12),
            LiveButton("이전 프로그램으로 복원", RollbackDialogAsync, null, false, null, true, true), Gap(12), LiveButton("업데이트 보관 폴더", () => OpenLocation(Path.Combine(R.Store.Root, "server-snapshots")), null, false, null, true, false)),
            "\uE8A5");
        return Stack(Columns(install, update, 1, 1), Gap(14), FirewallInstallStep());
    }

    /// <summary>
    /// Offers a rollback to a stored program snapshot of the current profile.
    /// </summary>
    private System.Threading.Tasks.Task RollbackDialogAsync()
    {
        var snapshots = R.Installer.Snapshots(R.Profile);
        // With no snapshots, only an informational dialog is shown and no picker is built.
        if (snapshots.Count == 0) return Detail("프로그램 복원", "이 프로필의 업데이트 전 사본이 아직 없습니다.");
        // The list shows each snapshot's `Label` and preselects the first one, so "복원" always has
        // an item when the list is non-empty.
        var list = new ComboBox { ItemsSource = snapshots, DisplayMemberPath = nameof(ServerInstallationSnapshot.Label), SelectedIndex = 0 };
        GuardStoppedControl(list);
        // The selected snapshot is read before `HideDialog`. The rollback then runs through
        // `UiAsync` with that captured item.
        ShowDialog("이전 서버 프로그램 복원", "서버가 중지되어야 합니다. 현재 설치도 별도 폴더에 보존합니다. 이전 빌드에 맞는 월드 백업은 백업 메뉴에서 선택해 복원하세요.", list, "복원", () => { var item = (ServerInstallationSnapshot)list.SelectedItem; HideDialog(); UiAsync(() => R.RollbackAsync(item), false, true); }, 580);
        return System.Threading.Tasks.Task.CompletedTask;
    }

    /// <summary>
    /// Runs a five-step wizard inside one dialog. `step` is a local that the nested `RenderStep`
    /// and every button closure share, so changing it and calling `RenderStep` redraws the wizard
    /// at that step.
    /// </summary>
    private System.Threading.Tasks.Task LiveSetupWizard()
    {
        var step = 0;
        void RenderStep()
        {
            // The step buttons let the user jump to any step, and the current one is drawn as
            // "Primary".
            var body = Stack(Actions(Btn("1 서버 이름", () => { step = 0; RenderStep(); }, step == 0 ? "Primary" : null), Btn("2 네트워크", () => { step = 1; RenderStep(); }, step == 1 ? "Primary" : null), Btn("3 월드", () => { step = 2; RenderStep(); }, step == 2 ? "Primary" : null),
                Btn("4 설치", () => { step = 3; RenderStep(); }, step == 3 ? "Primary" : null), Btn("5 시작 전 점검", () => { step = 4; RenderStep(); }, step == 4 ? "Primary" : null)), Gap(15));
            // The name must be 3 to 64 characters. The password is valid when empty or at least 5
            // characters: "" and "abcde" pass, "abcd" fails.
            if (step == 0) body.Children.Add(Stack(Field("서버 이름", "name", "예: 퓨어포티파이 서버", v => v.Length is >= 3 and <= 64), SecretField("접속 비밀번호", "password", "5자 이상, 10자 이상 권장", false, value => value.Length == 0 || value.Length >= 5), Toggle("서버 목록 공개", "public"), Info("공개 서버는 비밀번호가 필요합니다. 목록을 보여주지 않아도 코드로 접속하는 방식입니다.")));
            else if (step == 1) body.Children.Add(Stack(Field("코드로 접속 UDP 포트", "port", "2456 또는 2458", v => v is "2456" or "2458"), Field("Query 포트", "queryport", "접속 포트 + 1", v => v == (System.Text.RegularExpressions.Regex.IsMatch(Draft().Get("port", "2456"), @"^\d+$") ? (int.Parse(Draft().Get("port", "2456")) + 1).ToString() : "2457")), Info("네트워크 마법사에서 Steam 서버 연결, Enshrouded 활성 접속 UDP 포트, Windows 방화벽 확인을 별도로 완료합니다.", false)));
            else if (step == 2) body.Children.Add(Stack(WorldSelect("월드", "world", R.Worlds.List(R.Profile).Select(w => new WorldChoice(w.Name, w.Name + " · " + w.Format)).Concat([new WorldChoice("", "새 월드 만들기")]).ToArray(), Draft().Get("world"), v => state.Values["world"] = v), LivePath("월드 · 권한 저장 폴더", "savedir", true), Info("초기 설정 중 있는 동명 월드는 자동 삭제하지 않으며, 새 월드는 Windows 서버 시작 시 생성됩니다.", false)));
            else if (step == 3) body.Children.Add(Stack(LivePath("서버 설치 폴더", "install", true), Matrix(2, LiveButton("설치시작", async () => { await SaveLiveAsync(); await R.InstallAsync(); await ShowFirewallSetupAsync(); }, "Primary"), LiveButton("기존 설치 연결", async () => { if (!Core.SteamInstaller.IsInstalled(Draft().PathValue("install"))) throw new IOException("선택한 폴더에 설치 파일이 없습니다."); await SaveLiveAsync(); await ShowFirewallSetupAsync(); })), Info("Valve SteamCMD에서 Valheim Dedicated Server를 내려받습니다."), Gap(8), FirewallInstallStep()));
            else
            {
                // Runs the start-up checks on the draft; `ok` counts the checks that passed. The
                // settings check is the validation a server start runs, which throws its message.
                string? settingsError = null; try { Core.ConfigurationValidation.Validate(Draft(), true); } catch (InvalidDataException ex) { settingsError = ex.Message; }
                var checks = new List<(string Name, bool Ok)> { ("설정", settingsError == null), ("서버 설치", Core.SteamInstaller.IsInstalled(Draft().PathValue("install"))) }; var ok = checks.Count(c => c.Ok);
                // Example: 1 of 2 checks passing shows "1 / 2", a progress value of 0.5, and the
                // warning text, because the counts differ.
                body.Children.Add(Stack(T($"{ok} / {checks.Count}", 44, "#30463C", true), Progress(ok / (double)checks.Count), Gap(10), Info(checks.Count == ok ? "서버 시작 준비가 완료되었습니다." : settingsError ?? "시작 전 필요한 항목을 먼저 채워 주세요.", checks.Count != ok)));
            }
            body.Children.Add(Gap(16));
            // Every step's button saves first. On step 4 it then closes the dialog; on any earlier
            // step it advances to the next step and re-renders.
            body.Children.Add(Actions(LiveButton(step == 4 ? "저장하고 닫기" : "저장", async () => { await SaveLiveAsync(); if (step == 4) HideDialog(); else { step++; RenderStep(); } }, "Primary")));
            // `ModalBody` is refilled on every render. `ShowDialog` is called only when the
            // dialog is not yet visible, so later steps replace the content of the open dialog;
            // its "닫기" button closes the wizard without saving.
            ModalBody.Content = body; if (Modal.Visibility != Visibility.Visible) ShowDialog("초기 설정 마법사", "각 단계는 설정을 저장할 수 있으며 위험한 작업은 한 번 더 확인합니다.", body, "닫기", null, 660);
        }
        // Draws the first step and returns an already-completed task, since the wizard then runs
        // through its own button callbacks.
        RenderStep(); return System.Threading.Tasks.Task.CompletedTask;
    }

    /// <summary>
    /// "변경 취소" discards edits by reloading the draft. "설정 저장" saves through `SaveLiveAsync`.
    /// </summary>
    private UIElement LiveSettings()
    {
        PageMeta("설정은 이 Windows 계정의 구동기 데이터 폴더에 저장됩니다.",
            LiveButton("변경 취소", () => { LoadDraft(); return System.Threading.Tasks.Task.CompletedTask; }, null, false, null, true, false),
            LiveButton("서버 실행 전체 명령어 확인", CommandLive, null, false, null, true, false),
            LiveButton("설정 저장", SaveLiveAsync, "Primary", false, null, true, true));
        // The defaults button builds a throwaway default profile and copies only its four save and
        // backup interval values into `state.Values`. Any other edits in the draft are left as
        // they are.
        return Columns(Stack(Card("서버 기본 설정", "SERVER IDENTITY", Stack(Matrix(2, Field("서버 이름", "name"), Field("월드 이름", "world")), SecretField("접속 비밀번호", "password", "공개: 5자 이상 · 비공개: 생략 가능 · 로그와 내보내기에서 숨김"), Gap(16), Toggle("서버 목록 공개", "public")), "\uE8A5"), Gap(18), LiveConnectionSettings()),
            Card("경로 · 저장 정책", "WORLD STORAGE", Stack(Toggle("설치 폴더와 저장 경로 연동", "followInstallPaths"), Gap(10), Info("설치 폴더 변경 후 저장하면 월드·권한 파일과 로그를 새 폴더의 t2-data에 복사합니다. 기존 원본은 보존합니다. 경로를 직접 지정하려면 연동을 끄세요."), Gap(12), LivePath("월드 · 권한 파일 저장 폴더", "savedir", true), Gap(12), LivePath("서버 로그 파일", "logFile"), Gap(16), Matrix(2, Field("자동 저장 간격 · 초", "saveinterval"), Field("게임 자동 백업 수", "backups"), Field("첫 백업 간격 · 초", "backupshort"), Field("이후 백업 간격 · 초", "backuplong")),
            Actions(LiveButton("경로 · 여유 공간 확인", () => Detail("저장 경로 확인", PathsReport(Draft())), null, false, null, true, false), LiveButton("주기 기본값", () => { foreach (var k in new[] { "saveinterval", "backups", "backupshort", "backuplong" }) state.Values[k] = Core.ServerProfile.Create(R.Store.Root, "기본 서버").Get(k); return System.Threading.Tasks.Task.CompletedTask; }, null, false, null, true, true))), "\uE8A5"), 1, 1);
    }

    /// <summary>
    /// Produces a text report of the install, save and backup paths, each followed by the free
    /// space on its drive.
    /// </summary>
    private static string PathsReport(Core.ServerProfile p)
    {
        // Validation runs on the profile before any drive is queried.
        Core.ConfigurationValidation.Validate(p, false);
        // Each block is the key, the path, and the available space of the drive at the path's
        // root, formatted by `FormatBytes`. Blocks are separated by blank lines.
        return string.Join("\n\n", new[] { "install", "savedir", "backupPath" }.Select(key => { var path = p.PathValue(key); var drive = new DriveInfo(Path.GetPathRoot(path)!); return key + "\n" + path + "\n남은 공간 " + Core.SafeFiles.FormatBytes(drive.AvailableFreeSpace); }));
    }

    /// <summary>
    /// The "새 월드" action validates the name and rejects names already listed, ignoring case, so
    /// "newsaga" clashes with "NewSaga". It then sets the profile's "world" value and reloads the
    /// draft.
    /// </summary>
    private UIElement LiveWorlds()
    {
        PageMeta("월드 원본과 프로필을 분리해 보관합니다.",
            LiveButton("월드 가져오기", ImportLiveWorld, null, true, null, true, true),
            LiveButton("새 월드", () => AskText("새 월드", "새 이름을 저장하면 다음 서버 시작 시 월드가 생성됩니다.", "NewSaga", name => R.MutateProAsync("새 월드 선택", ct => { Core.ConfigurationValidation.WorldName(name); if (R.Worlds.List(R.Profile).Any(w => w.Name.Equals(name, StringComparison.OrdinalIgnoreCase))) throw new IOException("이미 존재하는 월드입니다."); R.Profile.Values["world"] = name; LoadDraft(); return System.Threading.Tasks.Task.CompletedTask; })), "Primary", true, null, true, true));
        // The world list is read once and reused for the table and the pre-switch check text.
        var worlds = R.Worlds.List(R.Profile);
        // Each row shows name and format, size, last-update time as month.day hours:minutes, and
        // the select and manage actions. "선택" writes the world name into the profile and reloads
        // the draft.
        var rows = worlds.Select(w => new UIElement[] { Stack(T(w.Name, 15, "#38523F", true), T(w.Format, 11, "#243239", false)), T(Core.SafeFiles.FormatBytes(w.Size), 14, "#243239", false), T(w.Updated.ToString("MM.dd HH:mm"), 12, "#243239", false),
            Actions(LiveButton("선택", () => R.MutateProAsync("월드 선택", ct => { R.Profile.Values["world"] = w.Name; LoadDraft(); return System.Threading.Tasks.Task.CompletedTask; }), null, true, null, true, true), LiveButton("관리", () => ManageLiveWorld(w), null, true, null, true, false)) });
        // The profile whose `Id` equals `R.Profile.Id` is badged "사용 중"; all others show "보관".
        // Switching reloads the draft so the settings pages follow the new profile.
        var profileRows = R.Configuration.Profiles.Select(p => new UIElement[] { T(p.Label, 14, "#38523F", true), T(p.Get("world"), 14, "#243239", false), Badge(p.Id == R.Profile.Id ? "사용 중" : "보관", p.Id == R.Profile.Id), LiveButton("전환", () => { R.SwitchProfile(p.Id); LoadDraft(); return System.Threading.Tasks.Task.CompletedTask; }, null, true, null, true, true) });
        // Profile deletion refuses to remove the last profile. After removing the active one it
        // activates the first remaining profile: of A, B and C, deleting B makes A active.
        return Stack(Card("나의 월드", R.Profile.PathValue("savedir"), worlds.Count == 0 ? Info("저장된 월드가 없습니다. 새 월드를 선택해 서버를 시작하거나 기존 월드를 가져오세요.", false) : Table(["월드", "크기", "최근 저장", "작업"], rows, [2.3, 1, 1.2, 2]), "\uE8A5"), Gap(18),
            Card("서버 프로필", "설정 · 월드 · 권한 · 예약을 프로필별로 관리합니다.", Stack(
                Table(["프로필", "월드", "상태", "작업"], profileRows), Gap(14),
                Matrix(3, LiveButton("프로필 추가", () => AskText("프로필 추가", "프로필 이름", "새 서버", async name => { if (string.IsNullOrWhiteSpace(name)) throw new InvalidDataException("이름을 입력하세요."); await R.MutateProAsync("프로필 추가", ct => { R.Configuration.Profiles.Add(Core.ServerProfile.Create(R.Store.Root, name)); return System.Threading.Tasks.Task.CompletedTask; }); }), null, true, null, true, true), LiveButton("이름 변경", () => AskText("프로필 이름", "목록에서 표시할 이름", R.Profile.Label, name => R.MutateProAsync("프로필 이름 변경", ct => { if (name.Length == 0) throw new InvalidDataException("이름을 입력하세요."); R.Profile.Label = name; return System.Threading.Tasks.Task.CompletedTask; })), null, true, null, true, true), LiveButton("프로필 삭제", () => ConfirmLive("프로필 삭제", "목록에서 제거합니다. 실제 월드와 서버 파일은 보존됩니다.", () => R.MutateProAsync("프로필 삭제", ct => { if (R.Configuration.Profiles.Count == 1) throw new InvalidOperationException("마지막 프로필은 삭제할 수 없습니다."); var p = R.Profile; R.Configuration.Profiles.Remove(p); R.Configuration.ActiveProfileId = R.Configuration.Profiles[0].Id; LoadDraft(); return System.Threading.Tasks.Task.CompletedTask; })), "Danger", true, null, true, true),
                LiveButton("설정 내보내기", ExportLiveProfile, null, true, null, true, false), LiveButton("설정 가져오기", ImportLiveProfile, null, true, null, true, true), LiveButton("전환 사전 점검", () => Detail("월드 전환 점검", PathsReport(R.Profile) + "\n\n" + string.Join("\n", worlds.Select(w => w.Name + " · " + w.Format)) + "\n\n이전 월드는 전체 백업 후 복제 프로필에서 시험 기동하세요."), null, true, null, true, false))), "\uE8A5"));
    }

    /// <summary>
    /// Offers importing either a single `.fwl` file or a whole folder. Cancelling a picker returns
    /// early and leaves the dialog open.
    /// </summary>
    private System.Threading.Tasks.Task ImportLiveWorld()
    {
        ShowDialog("월드 가져오기", ".fwl과 같은 폴더의 .db를 함께 가져오거나 월드 폴더 전체를 복사합니다.", Actions(LiveButton("월드 파일 선택", async () => { var file = PickFile("Valheim 월드|*.fwl"); if (file is null) return; HideDialog(); await R.MutateProAsync("월드 가져오기", ct => R.Worlds.ImportAsync(R.Profile, file, ct)); }, null, false, null, true, true), LiveButton("월드 폴더 선택", async () => { var dir = PickFolder(); if (dir is null) return; HideDialog(); await R.MutateProAsync("월드 가져오기", ct => R.Worlds.ImportAsync(R.Profile, dir, ct)); }, null, false, null, true, true)), "확인", null, 580);
        return System.Threading.Tasks.Task.CompletedTask;
    }

    /// <summary>
    /// Shows export, clone, rename and delete actions for one world.
    /// </summary>
    private System.Threading.Tasks.Task ManageLiveWorld(WorldInfo world)
    {
        // Clone and rename run through WorldActions, which gives the copy its own folders and reloads
        // the draft after a rename.
        var actions = new WorldActions { window = this, world = world };
        ShowDialog(world.Name, "원본 파일을 보존하면서 월드를 관리하세요.", Stack(Pair("크기", Core.SafeFiles.FormatBytes(world.Size)), Gap(12), Matrix(2,
            LiveButton("월드 내보내기", async () => { var dest = SaveFile(world.Name + ".fwl", "Valheim 월드|*.fwl"); if (dest != null) { R.Worlds.Export(R.Profile, world, dest); ToastMessage("월드를 내보냈습니다."); HideDialog(); } }, null, false, null, true, true), LiveButton("새 프로필로 복제", async () => { await actions.DuplicateWorldAsync(); ToastMessage("서버를 끈 상태에서 시험 서버 프로필로 전환해 주세요."); }, null, false, null, true, true),
            LiveButton("이름 변경", () => AskText("이름 변경", "새 파일 이름", world.Name, actions.RenameTo), null, false, null, true, true), LiveButton("월드 삭제", () => ConfirmLive("월드 삭제", "휴지통 보관 없이 선택한 월드의 .fwl·.db 백업 파일을 영구 삭제합니다.", async () => { await R.MutateProAsync("월드 삭제", ct => R.Worlds.DeleteAsync(R.Profile, world, ct)); HideDialog(); }), "Danger", false, null, true, true)
        )), "확인", null, 580);
        return System.Threading.Tasks.Task.CompletedTask;
    }

    /// <summary>
    /// Writes the `ExportProfile` text for the current profile to a user-chosen JSON file; a
    /// cancelled dialog writes nothing.
    /// </summary>
    private async System.Threading.Tasks.Task ExportLiveProfile()
    {
        var dest = SaveFile("Valheim-profile.json", "설정 JSON|*.json");
        if (dest != null) { await File.WriteAllTextAsync(dest, Core.ConfigurationStore.ExportProfile(R.Profile)); ToastMessage("비밀번호·Webhook·토큰을 제외하고 내보냈습니다."); }
    }

    private async System.Threading.Tasks.Task ImportLiveProfile()
    {
        var file = PickFile("설정 JSON|*.json"); if (file is null) return;
        // A JSON `null` document deserializes to null and is turned into an
        // `InvalidDataException`.
        var imported = JsonSerializer.Deserialize<Core.ServerProfile>(await File.ReadAllTextAsync(file), Core.ConfigurationStore.JsonOptions) ?? throw new InvalidDataException("설정 형식이 올바르지 않습니다.");
        // The import becomes a new profile created under `R.Store.Root` with " 가져옴" appended to
        // its label, rather than replacing an existing one.
        var profile = Core.ServerProfile.Create(R.Store.Root, imported.Label + " 가져옴");
        // Path, password, webhook, token and instance id keys are skipped. The new profile keeps
        // the values `Create` gave it for those keys, and every other imported value overwrites
        // the default.
        foreach (var pair in imported.Values.Where(p => !new[] { "savedir", "install", "backupPath", "logFile", "password", "webhook", "remoteToken", "instanceid" }.Contains(p.Key))) profile.Values[pair.Key] = pair.Value;
        profile.Flags = imported.Flags;
        // Validation runs before the profile is added inside `MutateProAsync`.
        Core.ConfigurationValidation.Validate(profile, false);
        await R.MutateProAsync("프로필 가져오기", ct => { R.Configuration.Profiles.Add(profile); return System.Threading.Tasks.Task.CompletedTask; });
    }

    /// <summary>
    /// Builds a bordered, rounded surface panel with fixed padding and colours around the given
    /// element.
    /// </summary>
    private static System.Windows.Controls.Border DashboardSurface(UIElement body) => new()
    {
        Padding = new Thickness(20, 16, 20, 18), Background = B("#FAFAF5"), BorderBrush = B("#C8CDBF"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(7), Child = body
    };

    /// <summary>
    /// Builds a 1-pixel horizontal rule with 12 units of space above and below.
    /// </summary>
    private static System.Windows.Controls.Border DashboardDivider() => new()
    {
        Height = 1, Background = B("#E3E5DB"), Margin = new Thickness(0, 12, 0, 12)
    };
}
