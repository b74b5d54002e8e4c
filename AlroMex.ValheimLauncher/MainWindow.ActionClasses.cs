/*
 * Nested helper classes that hold the state behind the main window's callbacks. Each instance
 * keeps a reference back to the window, plus the item it acts on (a backup, a world, a button or a
 * mod file picker), and exposes methods that are handed as delegates to the window's confirm,
 * text-prompt and async runners. Delegate fields are filled lazily with `??=`, so repeated clicks
 * reuse one delegate instance. The classes cover mod cleanup and install, backup verify, restore
 * and trash, button state, status panel refresh, a scripted pass through the activation dialogs,
 * the three-step setup wizard, and world rename and archive.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using AlroMex.ValheimLauncher.Core;

namespace AlroMex.ValheimLauncher;

public partial class MainWindow : Window
{
    sealed partial class ba
    {
        internal async Task CleanupAsync(CancellationToken ct)
        {
            // ConfigureAwait(true) resumes on the captured context, so the log call below runs on
            // the same thread the cleanup was started from.
            archive = await zl.zf.R.Mods.CleanupAsync(zl.zf.R.Profile, zl.plan,
                zl.zf.R.Configuration.Profiles, ct).ConfigureAwait(true);
            zl.zf.R.Server.AddLog("INFO", "기존 모드 정리 완료 · 원본 보관: " + archive);
        }
    }
    /// <summary>
    /// The other half of `ba`: the approved plan it cleans, reached through `zl`, and the archive
    /// folder the cleanup returns.
    /// </summary>
    sealed partial class ba
    {
        internal az zl = null!;
        internal string archive = "";
    }
    sealed class az
    {
        internal MainWindow zf = null!;
        internal ModCleanupPlan plan = null!;
    }
    sealed class bb
    {
        internal MainWindow zo = null!;
        internal Microsoft.Win32.OpenFileDialog picker = null!;
        internal Action<string>? zp;
        internal async Task zq(CancellationToken ct)
        {
            // `results` stays empty until this await completes. The progress callback is cached in
            // `zp`, so every install call passes the same delegate.
            results = await zo.R.Mods.InstallFilesAsync(zo.R.Profile,
                picker.FileNames, zp ??= zr, ct);
        }

        internal void zr(string message)
        {
            // Progress messages are passed through Redact before they are logged.
            zo.R.Server.AddLog("INFO", zo.R.Redact(message));
        }
        internal IReadOnlyList<ModInstallResult> results = [];
        internal UIElement zs(ModInstallResult r)
        {
            // Builds one block per result: the name, then the message, with `!r.Enabled` passed as
            // Info's second argument. Gap(12) spaces consecutive blocks.
            return Stack(T(r.Name, 14, "#354F45", true),
                zo.Info(r.Message, !r.Enabled), Gap(12));
        }
    }
    /// <summary>
    /// Actions for a single backup `b`. Each method is handed to a window runner as a callback.
    /// </summary>
    sealed class bo
    {
        internal BackupInfo b = null!;
        internal MainWindow abb = null!;
        internal async Task abg()
        {
            // The toast is reached only after ExecuteProAsync returns without throwing.
            await abb.R.ExecuteProAsync("백업 검증", abc ??= abh);
            abb.ToastMessage("모든 백업 파일의 무결성을 확인했습니다.");
        }

        internal Func<CancellationToken, Task>? abc;
        internal async Task abh(CancellationToken ct)
        {
            // Reports the number of files listed in the manifest that VerifyAsync returned.
            var manifest = await abb.R.Backups.VerifyAsync(b, ct);
            abb.R.Server.AddLog("INFO",
                manifest.Files.Count + "개 파일 SHA-256 일치");
        }

        internal Task abi()
        {
            // The restore runs only through the confirmation, which hands over the cached `abj`
            // delegate.
            return abb.ConfirmLive("월드 복원",
                "서버를 먼저 중지하세요. 현재 저장 데이터를 보호 백업한 뒤 월드와 당시 규칙·배율을 복원합니다. 현재 경로와 비밀번호는 유지합니다.",
                abd ??= abj);
        }
        internal Func<Task>? abd;
        internal async Task abj()
        {
            await abb.R.RestoreAsync(b);
            // LoadDraft runs only after RestoreAsync has finished, so it reads the restored
            // values.
            abb.LoadDraft();
        }

        internal Task abk()
        {
            return abb.ConfirmLive("백업 삭제", "백업 폴더의 trash 보관함으로 이동합니다.", abl);
        }
        internal Task abl()
        {
            // The mutation label is fixed, and false is passed as the third argument. The world
            // actions below pass true in the same position.
            return abb.R.MutateProAsync("백업 보관함 이동", abm, false);
        }

        internal Func<CancellationToken, Task>? abe;

        internal Task abm(CancellationToken ct)
        {
            // MoveToTrash is synchronous, and the completed task only satisfies the delegate
            // signature.
            abb.R.Backups.MoveToTrash(abb.R.Profile, b);
            return Task.CompletedTask;
        }

        internal Func<Task>? abf;
    }
    /// <summary>
    /// Binds one button to an action, an optional enabled predicate and flags for pro and refresh.
    /// </summary>
    sealed class bt
    {
        internal bool requiresStopped;
        internal MainWindow acg = null!;
        internal Func<Task> action = null!;
        internal bool pro, refresh;

        internal void ach()
        {
            // When the action needs the server stopped and StopEditIfRunning returns true, the
            // action is skipped entirely.
            if (requiresStopped && acg.StopEditIfRunning()) return;
            acg.UiAsync(action, pro, refresh);
        }
        internal Button b = null!;
        internal Func<bool>? enabled;

        internal void aci()
        {
            // The button is enabled only when the window is not busy and the predicate allows it.
            // A null predicate counts as true.
            b.IsEnabled = !acg.R.Busy && (enabled?.Invoke() ?? true);
            // The tooltip appears only for pro actions without an active license. Otherwise it is
            // cleared.
            b.ToolTip = pro && !acg.R.LicenseActive ? "PRO 인증 후 사용할 수 있습니다." : null;
        }
    }
    sealed class cp
    {
        internal MainWindow aex = null!;
        internal Func<StatusScene> source = null!;
        internal StatusScene? previous;
        internal Image art = null!;
        internal TextBlock title = null!;
        internal Border iconTile = null!, frame = null!;
        internal TextBlock hint = null!;
        internal ProgressBar progress = null!;

        internal StatusScene aey()
        {
            return ResolveStatusScene(aex.R.Server.Snapshot,
                aex.R.OperationName,
                SteamInstaller.IsInstalled(aex.R.Profile.PathValue("install")));
        }

        /// <summary>
        /// Redraws the status panel from `source`. When the new scene compares equal to `previous`,
        /// nothing is touched, so repeated calls in an unchanged state are cheap.
        /// </summary>
        internal void aez()
        {
            var scene = source();
            if (scene == previous) return;
            previous = scene;
            art.Source = aex.StatusIcon(scene);
            art.Tag = scene.Art + ":" + scene.Symbol;
            title.Text = scene.Title;
            // The symbol "!" selects the warning palette. It is tested first, so Art "running"
            // with Symbol "!" still gets "#F5EAE4".
            title.Foreground = B(scene.Symbol == "!" ? "#A6533E" : "#263F36");
            iconTile.Background = B(scene.Symbol == "!" ? "#F5EAE4"
                : scene.Art == "running" ? "#E7F0E8" : scene.Art == "installing" ? "#F1EDE2" : "#EBEFEB");
            hint.Text = scene.Hint;
            progress.Visibility = scene.Busy ? Visibility.Visible : Visibility.Collapsed;
            // The accessible name and the tooltip repeat the title and hint, so the state is
            // readable without the icon.
            AutomationProperties.SetName(art, scene.Title + " · " + scene.Hint);
            frame.ToolTip = scene.Title + "\n" + scene.Hint;
        }
    }
    /// <summary>
    /// Drives the activation dialogs through cancel, rejected and accepted paths, saving captures
    /// and appending check results to `checks`. Each handler records the dialog it received, then
    /// fills in the key and raises a click.
    /// </summary>
    sealed class da
    {
        internal ProActivationWindow? cancelled, rejected, accepted;
        internal string directory = "";
        internal List<string> checks = [];
        internal DispatcherOperation? completed;
        internal MainWindow afq = null!;
        internal void afs(ProActivationWindow dialog)
        {
            cancelled = dialog;
            dialog.ActivationKeyPasswordBox.Password = "discarded-example";
            dialog.CancelActivationButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }
        internal Action<ProActivationCompletedWindow>? afr;

        internal void aft(ProActivationWindow dialog)
        {
            rejected = dialog;
            SaveDialogCapture(dialog, Path.Combine(directory, "pro-activation.png"));
            dialog.ConfirmActivationButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Passes only if the dialog is still visible after confirming and its notice asks for
            // input.
            Check(dialog.IsVisible && dialog.ActivationStorageNoticeText.Text.Contains("입력해주세요"),
                "Empty activation input stays in the dialog with feedback", checks);
            // A second confirm with a different key follows the empty-input check on the same
            // dialog.
            dialog.ActivationKeyPasswordBox.Password = "invalid-example";
            dialog.ConfirmActivationButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }
        internal void afu(ProActivationWindow dialog)
        {
            accepted = dialog;
            dialog.ActivationKeyPasswordBox.Password = "T2-DEMO";
            // The completion handler is registered before the click, so it is in place when the
            // confirmation window appears.
            completed = afq.ReviewDialog<ProActivationCompletedWindow>(afr ??= afv);
            dialog.ConfirmActivationButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }

        internal void afv(ProActivationCompletedWindow confirmation)
        {
            SaveDialogCapture(confirmation, Path.Combine(directory, "pro-completed.png"));
            // The capture is saved before the window is closed through its confirm button.
            confirmation.ConfirmCompletedButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }
    }
    /// <summary>
    /// The setup wizard, where `step` runs from 0 to 2 and each change rebuilds the dialog through
    /// ahq.
    /// </summary>
    sealed class dx
    {
        internal int step = 0;
        internal MainWindow aho = null!;
        internal Func<Task>? ahp;

        internal void ahq()
        {
            UIElement body = step == 0
                ? Stack(aho.LivePath("서버 설치 폴더  (한국어 폴더명은 사용할 수 없습니다)", "install", true), Gap(12), aho.Toggle("설치 폴더와 저장 경로 연동", "followInstallPaths", ""), Gap(12), aho.LivePath("월드 저장 폴더", "savedir", true))
                : step == 1
                    ? Stack(aho.Field("서버 이름", "name"), Gap(12), aho.Field("월드 이름", "world"), Gap(12), aho.Toggle("서버 목록 공개", "public"), Gap(12), aho.SecretField("접속 비밀번호", "password", "공개: 5자 이상 · 비공개: 생략 가능"), Gap(12), aho.Info("코드 접속이 기본입니다. 공유기 포트포워딩 없이 친구를 초대하세요.", false))
                    : Stack(Pair("서버", aho.state.Get("name", ""), "#3C5148"), Pair("월드", aho.state.Get("world", ""), "#3C5148"), aho.Info("설정을 저장하고 Valve SteamCMD로 전용 서버를 설치합니다. 설치 완료 후 UDP 방화벽 허용을 안내합니다.", false));
            // The title shows `step + 1` out of 3. The primary button reads "next" until step 2,
            // where it becomes "save settings · install" and calls ahr.
            aho.ShowDialog($"초기 설정 · {step + 1} / 3", step == 0 ? "서버와 월드를 보관할 경로를 선택하세요." : step == 1 ? "서버 이름과 접속 정보를 입력하세요." : "설치할 구성을 확인하세요.", body, step < 2 ? "다음" : "설정 저장 · 설치", ahr, 580);
            // A "previous" button is added at the front of the modal buttons for steps 1 and 2
            // only. It is inserted after ShowDialog so it sits on the dialog just shown.
            if (step > 0) aho.ModalButtons.Children.Insert(0, aho.Btn("이전", () =>
            {
                step--;
                ahq();
            }, null));
        }

        internal void ahr()
        {
            // Before the last step, the primary button only advances and redraws.
            if (step < 2)
            {
                step++;
                ahq();
                return;
            }
            aho.HideDialog();
            // The install chain runs with pro false and refresh true.
            aho.UiAsync(ahp ??= ahs, false, true);
        }

        internal async Task ahs()
        {
            // The steps are awaited in order: validate, save, switch to the console, install, then
            // firewall guidance. A later step starts only after the earlier one finishes.
            ConfigurationValidation.Validate(aho.Draft(), true);
            await aho.SaveLiveAsync();
            aho.Navigate("console");
            await aho.R.InstallAsync();
            await aho.ShowFirewallSetupAsync();
        }

        internal void aht()
        {
            step--;
            ahq();
        }
    }
    sealed partial class eh
    {
        /// <summary>
        /// Actions for a single world. The open dialog is hidden before each follow-up prompt.
        /// </summary>
        internal MainWindow ajg = null!;
        internal WorldInfo world = null!;
        internal Func<CancellationToken, Task>? ajh;
        internal Func<string, Task>? aji;

        internal Task ajo()
        {
            ajg.HideDialog();
            // The text prompt is prefilled with the current world name.
            return ajg.AskText("월드 이름 변경", "메타데이터와 파일·폴더 이름을 함께 변경하고 원본을 보관합니다.", world.Name, aji ??= ajp);
        }
        internal Task ajp(string name)
        {
            // A new `ej` is created for each submitted name, so every rename carries its own
            // value.
            var rename = new ej { ajv = this, name = name };
            return ajg.R.MutateProAsync("월드 이름 변경", rename.ajw, true);
        }
        internal Func<CancellationToken, Task>? ajj;

        internal Task ajq()
        {
            ajg.HideDialog();
            return ajg.ConfirmLive("월드 삭제", "월드를 world-trash 보관 폴더로 이동합니다.", ajr);
        }

        internal Task ajr()
        {
            return ajg.R.MutateProAsync("월드 보관함으로 이동", ajs, true);
        }

        internal Task ajs(CancellationToken ct)
        {
            return ajg.R.Worlds.DeleteAsync(ajg.R.Profile, world, ct);
        }

        internal Func<Task>? ajk;
    }
}
