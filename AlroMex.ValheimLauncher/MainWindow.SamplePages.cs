/*
 * Builds the settings, difficulty, worlds, connection and webhook pages of the main window, plus
 * the dialogs and confirmations they open. Every page method calls PageMeta first with its header
 * buttons, then assembles cards from shared helpers and returns the root element. All of them read
 * and write the one shared state object: string settings in Values, switches in Flags, the world
 * list, the current world and the running and installed status. Changes are made only inside
 * button, Confirm or dialog callbacks, and Navigate is called afterwards where a page has to be
 * rebuilt to show the new state.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using AlroMex.ValheimLauncher.Core;
using AlroMex.ValheimLauncher.Models;

namespace AlroMex.ValheimLauncher
{
    public partial class MainWindow : Window
    {
        private UIElement SettingsPage()
        {
            // The two header buttons open the command preview and save the settings; the second
            // also passes an automation id so UI tests can find it.
            PageMeta("서버 이름, 접속 정보와 저장 정책을 설정하세요.", Btn("실행 인수 미리보기", ShowCommand), Btn("설정 저장", SaveSettings, "Primary", "save-settings"));
            // The connection-mode button only shows the current mode and navigates back to this
            // page. The mode itself is changed in the advanced expander, which is stacked under
            // this card in the return below.
            var connection = Card("기본 서버 설정", "IDENTITY & CONNECTION", Stack(
                Matrix(2, Field("서버 이름", "name", "서버 목록에 표시할 이름"), Field("월드 이름", "world", "기존 월드 선택 또는 새 월드 이름"), PasswordField(), FieldShell("접속 방식", Btn(state.Flag("crossplay") ? "코드 접속 · 기본" : "Steam 직접 접속", () => Navigate("settings")))),
                Toggle("서버 목록 공개", "public", "게임 내 서버 목록에 표시할지 선택"), Gap(15),
                Info(state.Flag("crossplay")
                    ? "친구는 접속 코드와 비밀번호로 참가합니다. 공유기 포트포워딩이 필요 없습니다. 포트·인스턴스는 아래 고급 연결 설정에서 변경할 수 있습니다."
                    : "Steam 직접 접속을 선택한 상태입니다. 아래 고급 연결 설정에서 기본 연결 방식으로 돌아갈 수 있습니다."),
                Gap(15),
                Info("접속 인원은 공식 10인 기준으로 표시합니다. 임의의 인원 확장이나 메모리 상한은 기본 서버 옵션으로 제공하지 않습니다.")), "\uE8A5");

            // Each Field is bound to a key in state.Values, so the restore callback below can
            // overwrite these fields by key.
            var storage = Card("경로 · 저장 정책", "WORLD STORAGE & LOGGING", Stack(
                Field("월드 · 권한 파일 저장 경로", "savedir"),
                Gap(12),
                Field("서버 로그 파일", "logFile"),
                Gap(16),
                Matrix(2,
                    Field("월드 자동 저장 간격 (초)", "saveinterval"),
                    Field("게임 자동 백업 보관 수", "backups"),
                    Field("첫 백업 간격 (초)", "backupshort"),
                    Field("이후 백업 간격 (초)", "backuplong")),
                Actions(Btn("경로 확인", () => Preview("저장 경로 확인", "실제 구현 시 폴더 접근 권한과 여유 공간을 확인합니다.")), Btn("기본값 복원", () => Confirm("저장 정책 기본값 복원", "표시된 저장·백업 주기를 기본값으로 변경합니다.", () =>
                {
                    // The defaults are stored as strings because every field value is a string.
                    // Given the second-based labels, 1800 is 30 minutes, 7200 is 2 hours and 43200
                    // is 12 hours, with 4 backups kept.
                    state.Values["saveinterval"] = "1800";
                    state.Values["backups"] = "4";
                    state.Values["backupshort"] = "7200";
                    state.Values["backuplong"] = "43200";
                })))), "\uE8A5");
            // The left column stacks the identity card over the advanced connection expander, the
            // right column holds the storage card, and the two columns get equal widths (1, 1).
            return Columns(Stack(connection, Gap(18), AdvancedConnectionSettings()), storage, 1, 1);
        }

        private UIElement ModifiersPage()
        {
            // Reset only runs after the user confirms in the Confirm dialog.
            PageMeta("함께하는 모험의 난이도와 플레이 방식을 정하세요.", Btn("기본값", () => Confirm("월드 설정 초기화", "현재 목업의 난이도 설정을 Normal로 되돌립니다.", () =>
            {
                // The key arrays must match the Select and Toggle keys used on this page. A key
                // added below but left out here keeps its old value after a reset.
                state.Values["preset"] = "Normal";
                foreach (var key in new[] { "combat", "deathpenalty", "resources", "raids", "portals" })
                    state.Values[key] = "기본값";
                foreach (var key in new[] { "nobuildcost", "playerevents", "passivemobs", "nomap" })
                    state.Flags[key] = false;
            })), Btn("인수 미리보기", ShowCommand, "Primary"));
            // The preset Select's first option, "Normal", is also the value the reset above writes
            // back. The apply button only shows a toast and changes no state.
            var preset = Card("플레이 프리셋", "원하는 경험에서 시작하세요.", Stack(Select("월드 프리셋", "preset", "Normal", "Casual", "Easy", "Hard", "Hardcore", "Immersive", "Hammer"), Gap(17), Matrix(3, Mini("NORMAL", "기본 생존"), Mini("IMMERSIVE", "몰입형 탐험"), Mini("HAMMER", "자유로운 건축")), Info("프리셋을 먼저 적용하고 개별 변경값을 뒤에 연결하는 순서로 설계했습니다."), Gap(16), Actions(Btn("프리셋 설명", () => Preview("프리셋 선택", "Normal / Casual / Easy / Hard / Hardcore / Immersive / Hammer 프리셋을 기준으로, 아래 항목에서 개별 옵션을 조정할 수 있습니다.")), Btn("설정 적용", () => ToastMessage("월드 옵션을 현재 목업 세션에 반영했습니다."), "Primary"))), "\uE8A5");
            // The four rule toggles write to state.Flags under the same keys that the reset
            // clears. The true argument on the Info note marks this cautionary text in the same
            // way as the other achievement and port notes.
            var rules = Card("플레이 규칙", "WORLD RULES", Stack(Matrix(2, Toggle("건설 비용 없음", "nobuildcost", "No build cost"), Toggle("플레이어 기반 이벤트", "playerevents", "Player-based events"), Toggle("적 비공격적", "passivemobs", "Passive enemies"), Toggle("지도 사용 안 함", "nomap", "No map")), Info("1.0의 일부 치트·월드 규칙은 업적에 영향을 줄 수 있습니다. 실제 적용 전 영향 안내 화면을 제공할 예정입니다.", true)), "\uE8A5");
            // Each option list starts with the default label, and the remaining options are
            // official option values kept in their original form. The last grid cell is a note in
            // place of a sixth select.
            var tuning = Card("상세 난이도 · 배율", "임의 배율 대신 공식 옵션의 선택값을 사용합니다.", Matrix(2, Select("전투 난이도", "combat", "기본값", "veryeasy", "easy", "hard", "veryhard"), Select("사망 페널티", "deathpenalty", "기본값", "casual", "veryeasy", "easy", "hard", "hardcore"), Select("자원 획득", "resources", "기본값", "muchless", "less", "more", "muchmore", "most"), Select("습격 빈도", "raids", "기본값", "none", "muchless", "less", "more", "muchmore"), Select("포털 제한", "portals", "기본값", "casual", "hard", "veryhard"), Box(T("기본값은 개별 인수를 추가하지 않고 선택한 프리셋을 따릅니다.", 12, "#7C8B75"), "#EFF3E9")), "\uE8A5");
            return Stack(Columns(preset, rules, 1, 1), Gap(18), tuning);
        }

        /// <summary>
        /// Draws a small tile: a small muted label above a larger bold value on a light background.
        /// </summary>
        private static UIElement Mini(string label, string value) => Box(Stack(T(label, 10, "#927C55"), Gap(9), T(value, 15, "#3E5345", true)), "#F2F4EB");

        private UIElement WorldsPage()
        {
            PageMeta("여러 모험을 나란히 보관하고 운영할 월드를 선택하세요.", Btn("월드 가져오기", ImportWorld), Btn("새 월드", NewWorld, "Primary", "new-world"));
            // Each world becomes one row of five cells, matching the five headers and five column
            // widths passed to Table below. A world is shown as current only when its name is
            // exactly equal to state.CurrentWorld.
            var rows = state.Worlds.Select(w => new UIElement[]
            {
                Stack(T(w.Name, 16, "#38523F", true), Gap(5), T(w.Description, 11, "#81907C")),
                T(w.Size, 14, "#243239"), T(w.Updated, 12, "#7C8878"), Badge(w.Name == state.CurrentWorld ? "현재 월드" : "보관 중", w.Name == state.CurrentWorld),
                Actions(Btn("선택", () => Confirm("월드 전환", w.Name + " 월드를 활성 프로필로 선택합니다. 실제 구현에서는 서버 종료 후 전환합니다.", () =>
                {
                    // The lambda captures the row's own world, so each row's select button
                    // switches to that world. The world field is kept in step with the new world,
                    // and the server is marked as stopped.
                    state.CurrentWorld = w.Name;
                    state.Values["world"] = w.Name;
                    state.Running = false;
                })),
                Btn("관리", () => ManageWorld(w)))
            });
            // The column widths 2.3, .8, 1.1, 1.0 and 1.6 are relative proportions, so the name
            // column is the widest.
            var list = Card("나의 월드", "모든 목록은 샘플입니다. 실제 저장 파일을 읽지 않습니다.", Table(new[] { "월드", "크기", "최근 저장", "상태", "작업" }, rows, [2.3, .8, 1.1, 1.0, 1.6]), "\uE774");
            // The add-profile preview only echoes newProfile, world and the connection mode back
            // in a dialog. Nothing is stored.
            var profile = Card("서버 프로필", "한 프로필에 서버 설정과 월드 연결을 함께 보관합니다.", Stack(
                Field("프로필 이름", "newProfile"), Gap(12),
                Matrix(2, Field("선택된 월드", "world"), FieldShell("접속 방식", Btn(state.Flag("crossplay") ? "코드 접속 · 기본" : "Steam 직접 접속", () => Navigate("settings")))),
                Actions(Btn("프로필 추가", () => Preview("프로필 추가", "입력한 프로필: " + state.Get("newProfile", "") + "\n월드: " + state.Get("world", "") + "\n접속 방식: " + (state.Flag("crossplay") ? "코드 접속 · 기본" : "Steam 직접 접속 · 고급") + "\n\n구성 확인 화면입니다. 프로필 저장과 선택 목록은 실제 기능 구현 단계에 연결합니다.")), Btn("내보내기", () => Preview("프로필 내보내기", "비밀번호 등 비밀값을 제외한 설정 묶음을 내보내는 흐름입니다.")),
                Btn("가져오기", () => Preview("프로필 가져오기")))), "\uE8A5");
            var transition = Card("1.0 월드 전환", "새로운 세계로 이어지는 여정", Stack(T("기존 모험을 이어갈 수 있습니다.", 18, "#3A543E", true), Gap(9), T("새 콘텐츠의 지역 생성은 미탐험 구역에 영향을 받습니다. 전환 전 월드 전체를 백업하고 저장 구조를 확인하세요.", 13, "#7A8974"), Gap(17), Info("저장 파일 구조는 설치된 1.0 빌드에서 확인할 예정입니다. 이전 .db / .fwl 쌍만을 가정하지 않습니다.", true), Gap(16), Actions(Btn("전환 사전 점검", () => Preview("월드 전환 사전 점검", "버전·저장 구조 확인 → 원본 전체 백업 → 복사본 시험 기동 → 전환의 순서로 진행할 예정입니다.")), Btn("백업 관리", () => Navigate("backups")))), "\uE8A5");
            return Stack(list, Gap(18), Columns(profile, transition, 1, 1));
        }

        /// <summary>
        /// The confirm callback keeps the dialog open on invalid input by writing the error into
        /// ModalDescription and returning early.
        /// </summary>
        private void NewWorld()
        {
            ShowDialog("새로운 월드", "월드 생성 흐름의 목업입니다. 시드 지정 월드는 게임에서 생성한 후 가져오는 방식을 우선 검토합니다.", Stack(Field("월드 이름", "newWorld"), Gap(12), Info("이름을 추가하면 샘플 월드 목록에만 나타납니다.")), "목업 월드 추가", () =>
            {
                // The name is trimmed first, so "  " becomes empty and fails the length check.
                var name = state.Get("newWorld", "").Trim();
                // Names containing characters that Path.GetInvalidFileNameChars reports, such as
                // ':' or '/' on Windows, are rejected so the name could later serve as a file
                // name.
                if (name.Length == 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) { ModalDescription.Text = "유효한 월드 이름을 입력해 주세요."; return; }
                // The duplicate check ignores case, so "MyWorld" is rejected when "myworld"
                // already exists.
                if (state.Worlds.Any(w => w.Name.Equals(name, System.StringComparison.OrdinalIgnoreCase))) { ModalDescription.Text = "같은 이름의 월드가 있습니다. 다른 이름을 입력해 주세요."; return; }
                state.Worlds.Add(new WorldSample(name, "새 월드 · 목업에서 생성", "0 MB", "방금"));
                // The dialog is closed before Navigate, and the worlds page is rebuilt so the new
                // row appears.
                HideDialog(); Navigate("worlds"); ToastMessage("샘플 월드를 추가했습니다.");
            });
        }

        /// <summary>
        /// The callback never reads importPath. It only closes the dialog and shows the intended
        /// steps as a toast.
        /// </summary>
        private void ImportWorld() => ShowDialog("월드 가져오기", "게임에서 만든 월드나 이전 서버의 월드를 가져오는 흐름입니다.", Stack(Field("가져올 월드 폴더 또는 백업 경로", "importPath", "전체 월드 데이터와 메타데이터를 함께 확인합니다.", @"D:\ValheimBackup\MyWorld"), Gap(12), Info("실제 파일 선택·구조 검사·복사는 아직 연결하지 않았습니다.")), "가져오기 예시", () => { HideDialog(); ToastMessage("경로 선택 → 구조 검사 → 이름 충돌 확인 → 복사의 목업 흐름입니다."); });

        /// <summary>
        /// A copy's name is the original name plus "_copy_" plus the first number from the current
        /// list count that no listed world uses, so copying "Alpha" while 3 worlds exist adds
        /// "Alpha_copy_3" with the same size, and "Alpha_copy_4" if that name is taken.
        /// </summary>
        private void ManageWorld(WorldSample world) => ShowDialog(world.Name + " 관리", "월드별 관리 작업을 선택하세요.", Stack(Pair("월드 크기", world.Size, "#3C5148"), Pair("최근 저장", world.Updated, "#3C5148"), Gap(12), Actions(Btn("이름 변경", () => Preview("월드 이름 변경", "메타데이터 및 파일 이름 일관성을 검사한 뒤 변경하는 흐름입니다.")), Btn("복제", () => Confirm("월드 복제", "선택한 월드의 샘플 복사본을 추가합니다.", () => state.Worlds.Add(new WorldSample(Enumerable.Range(state.Worlds.Count, state.Worlds.Count + 1).Select(n => world.Name + "_copy_" + n).First(name => !state.Worlds.Any(w => w.Name.Equals(name, System.StringComparison.OrdinalIgnoreCase))), "복제된 샘플", world.Size, "방금")))), Btn("삭제", () => DeleteWorld(world), "Danger"))), "확인");

        /// <summary>
        /// The current world can't be deleted. Any other world is removed from the list by
        /// reference after the user confirms.
        /// </summary>
        private void DeleteWorld(WorldSample world)
        {
            if (world.Name == state.CurrentWorld) { Preview("현재 월드는 삭제할 수 없습니다", "다른 월드를 선택한 후 삭제 흐름을 확인하세요."); return; }
            Confirm("월드 삭제", "샘플 목록에서 " + world.Name + " 항목을 제거합니다.", () => state.Worlds.Remove(world));
        }


        /// <summary>
        /// The automation id lets UI tests find the code text, whatever font size the caller
        /// chooses.
        /// </summary>
        private TextBlock JoinCodeText(double size = 28)
        {
            var text = T(state.JoinCodePreview, size, "#405B4E", true);
            AutomationProperties.SetAutomationId(text, "join-code-preview");
            return text;
        }

        /// <summary>
        /// Both buttons are disabled when no code can be shared, and each handler checks
        /// CanShareJoinCode again before doing anything.
        /// </summary>
        private StackPanel JoinCodeActions()
        {
            var copy = Btn("코드 복사 · 목업", () =>
            {
                // The toast only repeats the code; the clipboard is never written.
                if (state.CanShareJoinCode)
                    ToastMessage("복사할 샘플 코드: " + state.JoinCodePreview + " · 클립보드는 변경하지 않았습니다.");
            }, "Primary", "copy-join-code");
            var preview = Btn("초대문 미리보기", () =>
            {
                if (!state.CanShareJoinCode) return;
                ShowDialog("친구 초대문 · 샘플", "실제로 접속하거나 전송할 수 없는 목업 초대문입니다.", Stack(
                    T(state.Get("name", "") + "에서 함께 모험해요!", 18, "#3C5C46", true),
                    Gap(12),
                    Pair("월드", state.CurrentWorld, "#3C5148"),
                    Pair("샘플 접속 코드", state.JoinCodePreview, "#3C5148"),
                    Gap(12),
                    Info("발헤임 → 게임 참가 (Join Game) → 서버 추가 (Add server)에서 코드를 입력하세요. 접속 비밀번호는 서버 운영자에게 별도로 확인하세요.")), "확인");
            }, null, "preview-invitation");
            // One chained assignment gives both buttons the same enabled state.
            copy.IsEnabled = preview.IsEnabled = state.CanShareJoinCode;
            return Actions(copy, preview);
        }

        /// <summary>
        /// The dialog content depends on the crossplay flag: code mode shows the code box and its
        /// actions, and direct mode shows the mode and an example address.
        /// </summary>
        private void ShowJoinInfo()
        {
            var panel = Stack(Pair("서버 이름", state.Get("name", "")), Pair("월드", state.CurrentWorld));
            if (state.Flag("crossplay"))
            {
                panel.Children.Add(Box(Stack(T("친구에게 전달할 코드 · 샘플", 11, "#7B867D"), Gap(8), JoinCodeText(), Gap(14), JoinCodeActions()), "#EEF5E7", 18));
                panel.Children.Add(Gap(12));
                // The hint depends on CanShareJoinCode and matches the enabled state of the
                // buttons above it.
                panel.Children.Add(Info(state.CanShareJoinCode ? "게임 참가 (Join Game) → 서버 추가 (Add server) → 코드 입력 → 접속 비밀번호 입력 순서로 참가합니다. 공유기 포트포워딩은 필요하지 않습니다." : "서버를 시작하고 코드가 준비되면 친구에게 전달하세요. 중지된 서버의 코드는 표시하거나 복사하지 않습니다."));
                panel.Children.Add(Gap(12));
                panel.Children.Add(T("서버 재시작 후에는 현재 표시된 코드를 다시 확인하세요.", 11, "#7B867D"));
            }
            else
            {
                panel.Children.Add(Pair("접속 방식", "Steam 직접 접속 · 고급"));
                // The address is shown only while state.Running is true. It uses a fixed example
                // host and the current port value.
                panel.Children.Add(Pair("예시 주소", state.Running ? "192.0.2.24:" + state.Get("port", "") : "서버 시작 후 확인"));
                panel.Children.Add(Gap(12));
                panel.Children.Add(Info("Steam 직접 접속은 코드 접속을 사용하지 않으며 외부 접속 시 공유기 UDP 포트포워딩이 필요합니다. 코드 접속으로 돌아가려면 고급 연결 설정에서 변경하세요.", true));
            }
            ShowDialog(state.Flag("crossplay") ? "코드로 친구 초대" : "Steam 직접 접속 안내", "디자인 확인용 샘플입니다. 실제 코드 발급과 접속은 아직 연결하지 않았습니다.", panel, "확인");
        }

        /// <summary>
        /// Selecting the mode that is already active returns at once, without asking for
        /// confirmation.
        /// </summary>
        private void ChangeConnectionMode(bool crossplay)
        {
            if (state.Flag("crossplay") == crossplay) return;
            Confirm("접속 방식 변경", crossplay
                ? "기본 코드 접속으로 돌아갑니다. 목업 서버를 중지하며, 다시 시작하면 코드 화면을 확인할 수 있습니다."
                : "Steam 직접 접속으로 변경하면 코드 접속이 꺼집니다. 외부 접속에는 공유기 포트포워딩이 필요합니다. 목업 서버를 중지한 뒤 설정을 바꿉니다.", () =>
                {
                    // The server is marked as stopped before the flag changes, so no running
                    // server is ever shown under the new mode. The change is then logged.
                    state.Running = false;
                    state.Flags["crossplay"] = crossplay;
                    AddLog("INFO", crossplay ? "기본 코드 접속으로 변경 예시" : "Steam 직접 접속으로 변경 예시");
                });
        }

        private Expander AdvancedConnectionSettings()
        {
            // The button for the current mode gets the "Primary" style, and the other gets null.
            var modes = Actions(
                Btn("코드 접속 · 기본", () => ChangeConnectionMode(true), state.Flag("crossplay") ? "Primary" : null, "connection-code"),
                Btn("Steam 직접 접속", () => ChangeConnectionMode(false), state.Flag("crossplay") ? null : "Primary", "connection-steam"));
            var content = Stack(Gap(14), modes, Gap(16), Matrix(2, Field("서버 사용 포트", "port", "기본 2456 · 다음 포트도 사용"), Field("인스턴스 ID", "instanceid", "여러 서버를 구분하는 값")),
                Info(state.Flag("crossplay")
                    ? "코드 접속에서도 서버 구분을 위한 포트 값은 유지합니다. 친구에게 IP·포트를 알려주거나 공유기 포트를 열 필요는 없습니다."
                    : "Steam 직접 접속은 서버 PC로 UDP 기본 포트와 다음 포트를 전달해야 합니다. 실제 공유기 설정은 변경하지 않습니다.", !state.Flag("crossplay")));
            // The gap and the port-forwarding guide button are added only in direct mode, after
            // the Info note.
            if (!state.Flag("crossplay")) content.Children.Add(Gap(12));
            if (!state.Flag("crossplay")) content.Children.Add(Btn("포트포워딩 가이드", () => Preview("Steam 직접 접속 · 포트포워딩", "기본 UDP 2456–2457 또는 설정한 포트와 다음 포트를 서버 PC로 전달합니다. 공유기·통신사 환경에 따라 추가 설정이 필요할 수 있습니다. 기본 코드 접속은 이 작업이 필요하지 않습니다.")));
            var expander = new Expander
            {
                Header = "고급 연결 설정 · 포트 / Steam 직접 접속",
                Content = content,
                Foreground = B("#5D6B65"),
                FontSize = 13,
                Padding = new Thickness(14)
            };
            // The expander gets an automation id so UI tests can find it.
            AutomationProperties.SetAutomationId(expander, "advanced-connection");
            return expander;
        }

        /// <summary>
        /// Only the installed and running rows reflect state. The network rows always read "진단 전",
        /// because no check is performed.
        /// </summary>
        private void NetworkDiagnosis() => ShowDialog("연결 진단 · 화면 예시", "실제 측정값이 아닙니다. 진단 항목만 미리 확인합니다.", Stack(
            Pair("서버 설치", state.Installed ? "설치됨 · 샘플" : "설치 전 · 샘플"),
            Pair("프로세스 상태", state.Running ? "실행 중 · 샘플" : "중지 · 샘플"),
            Pair("인터넷 · 방화벽 통신 허용", "진단 전"),
            Pair(state.Flag("crossplay") ? "PlayFab 릴레이 연결" : "UDP 외부 접속", "진단 전"),
            Pair("접속 코드", state.Flag("crossplay") ? "실제 코드 발급 미연결" : "사용 안 함"),
            Gap(12), Info("네트워크 요청과 방화벽 변경을 수행하지 않았습니다.")), "확인");

        private void FirewallHelp() => Preview("서버 통신 허용", "코드 접속에는 공유기 포트포워딩이 필요 없지만 서버 PC의 인터넷 연결과 Valheim 서버 프로그램의 방화벽 통신 허용은 필요합니다. 이 화면에서 Windows 방화벽을 변경하지 않습니다.");

        /// <summary>
        /// The checklist text follows the crossplay flag and ends by noting that a failed code
        /// connection doesn't switch modes by itself.
        /// </summary>
        private void ConnectionHelp() => Preview("연결 문제 확인 순서", state.Flag("crossplay")
            ? "서버 시작 완료 → 현재 접속 코드 확인 → 클라이언트·서버 버전 일치 → 접속 비밀번호 → 인터넷·방화벽 통신 허용 → PlayFab 릴레이 상태 → 모드 호환성을 확인합니다. 코드 접속 실패 시 Steam 직접 접속으로 자동 변경하지 않습니다."
            : "서버 시작 완료 → 서버 주소·포트 → 버전·비밀번호 → UDP 포트·방화벽 → 공유기·통신사 환경 → 모드 구성을 확인합니다.");

        private UIElement DiscordPage()
        {
            PageMeta("서버의 중요한 순간을 디스코드에서 확인하세요.", Btn("메시지 미리보기", DiscordMessage), Btn("연동 설정 저장", () => ToastMessage("연동 설정을 현재 목업 세션에 보관했습니다. 전송은 하지 않습니다."), "Primary"));
            // The Password property of a WPF PasswordBox can't be data-bound, so the box is filled
            // from state by hand and copied back on every PasswordChanged event.
            var webhook = new PasswordBox { Password = state.Get("webhook", "") };
            webhook.PasswordChanged += (_, _) => state.Values["webhook"] = webhook.Password;
            AutomationProperties.SetName(webhook, "디스코드 Webhook URL");
            var left = Card("디스코드 연결", "WEBHOOK INTEGRATION", Stack(
                FieldShell("Webhook URL", webhook, "디자인 확인 단계입니다. 실제 비밀 URL을 입력할 필요가 없습니다."), Gap(16),
                Field("표시 이름", "discordName", "", "BELVAVO Valheim"), Gap(16),
                Field("알림 채널 메모", "discordChannel", "", "# 발헤임-서버-알림"), Gap(18),
                Actions(Btn("연결 테스트", () => Preview("Webhook 연결 테스트", "설정 확인 → 테스트 메시지 확인 → 연결 완료 표시의 목업입니다. 어떤 URL로도 요청을 보내지 않습니다."), "Primary"), Btn("연결 해제", () => Confirm("디스코드 연결 해제", "입력한 목업 Webhook 값을 비웁니다.", () => state.Values["webhook"] = ""))), Gap(19), Info("실제 구현 시 비밀 URL 저장 방식과 로그 마스킹을 적용할 예정입니다.")), "\uE8A5");
            // The message preview is built from fixed sample text, except for the world name,
            // which comes from state.CurrentWorld.
            var preview = Card("알림 미리보기", "DISCORD MESSAGE  /  샘플", Stack(Box(Stack(T("BELVAVO Valheim     APP", 13, "#D0DEC9", true), Gap(17), T("서버가 준비되었습니다.", 21, "#F0F3E4", true), Gap(9), T("오늘도 새로운 모험을 시작하세요.", 13, "#A6BBA6"), Gap(19), Columns(Stack(T("WORLD", 10, "#819C86"), Gap(5), T(state.CurrentWorld, 17, "#D6DCCC", true)), Stack(T("PLAYERS", 10, "#819C86"), Gap(5), T("3 / 10  ·  예시", 17, "#D6DCCC", true)), 1, 1), Gap(17), T("BELVAVO 구동기 · 방금 · 전송되지 않은 미리보기", 10, "#91A990")), "#243C39", 22), Gap(15), Btn("백업 완료 메시지 보기", () => ShowDialog("백업 완료 알림", "디스코드 알림 형식을 확인하는 샘플입니다.", Info(state.CurrentWorld + " · 수동 백업 완료 예시 · 실제 전송 없음"), "확인"))), "\uE8A5");
            // The six notification toggles are stored in state.Flags under the notify keys, three
            // per row.
            var events = Card("알림 이벤트", "필요한 소식만 선택하세요.", Matrix(3, Toggle("서버 시작", "notifyStart", ""), Toggle("서버 종료", "notifyStop", ""), Toggle("플레이어 접속", "notifyJoin", ""), Toggle("백업 완료", "notifyBackup", ""), Toggle("오류 · 복구 실패", "notifyError", ""), Toggle("예약 작업 완료", "notifySchedule", "")), "\uE8A5");
            return Stack(Columns(left, preview, 1, 1), Gap(18), events);
        }

        /// <summary>
        /// The confirm callback doesn't read the discordMessage field. It only closes the dialog
        /// and shows a toast, and 580 is passed as the last dialog argument.
        /// </summary>
        private void DiscordMessage() => ShowDialog("디스코드 메시지 미리보기", "실제로 전송하지 않는 샘플입니다.", Stack(Field("메시지", "discordMessage", "", "새로운 모험을 시작하세요!"), Gap(12), Info("현재 서버: " + state.CurrentWorld)), "미리보기 확인", () => { HideDialog(); ToastMessage("메시지 화면을 확인했습니다. 디스코드에 전송하지 않았습니다."); }, 580);
    }
}
