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
    sealed partial class ModCleanupRun
    {
        internal async Task CleanupAsync(CancellationToken ct)
        {
            // ConfigureAwait(true) resumes on the captured context, so the log call below runs on
            // the same thread the cleanup was started from.
            archive = await approval.window.R.Mods.CleanupAsync(approval.window.R.Profile, approval.plan,
                approval.window.R.Configuration.Profiles, ct).ConfigureAwait(true);
            approval.window.R.Server.AddLog("INFO", "기존 모드 정리 완료 · 원본 보관: " + archive);
        }
    }
    /// <summary>
    /// The other half of `ModCleanupRun`: the approved plan it cleans, reached through `approval`,
    /// and the archive folder the cleanup returns.
    /// </summary>
    sealed partial class ModCleanupRun
    {
        internal ModCleanupApproval approval = null!;
        internal string archive = "";
    }
    sealed class ModCleanupApproval
    {
        internal MainWindow window = null!;
        internal ModCleanupPlan plan = null!;
    }
    sealed class ModInstallRun
    {
        internal MainWindow window = null!;
        internal Microsoft.Win32.OpenFileDialog picker = null!;
        internal Action<string>? log;
        internal async Task InstallAsync(CancellationToken ct)
        {
            // `results` stays empty until this await completes. The progress callback is cached in
            // `log`, so every install call passes the same delegate.
            results = await window.R.Mods.InstallFilesAsync(window.R.Profile,
                picker.FileNames, log ??= Log, ct);
        }

        internal void Log(string message)
        {
            // Progress messages are passed through Redact before they are logged.
            window.R.Server.AddLog("INFO", window.R.Redact(message));
        }
        internal IReadOnlyList<ModInstallResult> results = [];
        internal UIElement ResultBlock(ModInstallResult r)
        {
            // Builds one block per result: the name, then the message, with `!r.Enabled` passed as
            // Info's second argument. Gap(12) spaces consecutive blocks.
            return Stack(T(r.Name, 14, "#354F45", true),
                window.Info(r.Message, !r.Enabled), Gap(12));
        }
    }
    /// <summary>
    /// Actions for a single backup. Each method is handed to a window runner as a callback.
    /// </summary>
    sealed class BackupActions
    {
        internal BackupInfo backup = null!;
        internal MainWindow window = null!;
        internal async Task VerifyAsync()
        {
            // The toast is reached only after ExecuteProAsync returns without throwing.
            await window.R.ExecuteProAsync("백업 검증", verifyFiles ??= VerifyFilesAsync);
            window.ToastMessage("모든 백업 파일의 무결성을 확인했습니다.");
        }

        internal Func<CancellationToken, Task>? verifyFiles;
        internal async Task VerifyFilesAsync(CancellationToken ct)
        {
            // Reports the number of files listed in the manifest that VerifyAsync returned.
            var manifest = await window.R.Backups.VerifyAsync(backup, ct);
            window.R.Server.AddLog("INFO",
                manifest.Files.Count + "개 파일 SHA-256 일치");
        }

        internal Task RestoreAsync()
        {
            // The restore runs only through the confirmation, which hands over the cached
            // `RestoreConfirmedAsync` delegate.
            return window.ConfirmLive("월드 복원",
                "서버를 먼저 중지하세요. 현재 저장 데이터를 보호 백업한 뒤 월드와 당시 규칙·배율을 복원합니다. 현재 경로와 비밀번호는 유지합니다.",
                restoreConfirmed ??= RestoreConfirmedAsync);
        }
        internal Func<Task>? restoreConfirmed;
        internal async Task RestoreConfirmedAsync()
        {
            await window.R.RestoreAsync(backup);
            // LoadDraft runs only after RestoreAsync has finished, so it reads the restored
            // values.
            window.LoadDraft();
        }

        internal Task DeleteAsync()
        {
            return window.ConfirmLive("백업 삭제", "백업 폴더의 trash 보관함으로 이동합니다.", MoveToTrashAsync);
        }
        internal Task MoveToTrashAsync()
        {
            // The mutation label is fixed, and false is passed as the third argument. The world
            // actions below pass true in the same position.
            return window.R.MutateProAsync("백업 보관함 이동", MoveToTrash, false);
        }

        internal Task MoveToTrash(CancellationToken ct)
        {
            // Backups.MoveToTrash is synchronous, and the completed task only satisfies the delegate
            // signature.
            window.R.Backups.MoveToTrash(window.R.Profile, backup);
            return Task.CompletedTask;
        }
    }
    /// <summary>
    /// Binds one button to an action, an optional enabled predicate and flags for pro and refresh.
    /// </summary>
    sealed class ButtonBinding
    {
        internal bool requiresStopped;
        internal MainWindow window = null!;
        internal Func<Task> action = null!;
        internal bool pro, refresh;

        internal void Click()
        {
            // When the action needs the server stopped and StopEditIfRunning returns true, the
            // action is skipped entirely.
            if (requiresStopped && window.StopEditIfRunning()) return;
            window.UiAsync(action, pro, refresh);
        }
        internal Button button = null!;
        internal Func<bool>? enabled;

        internal void Sync()
        {
            // The button is enabled only when the window is not busy and the predicate allows it.
            // A null predicate counts as true.
            button.IsEnabled = !window.R.Busy && (enabled?.Invoke() ?? true);
            // The tooltip appears only for pro actions without an active license. Otherwise it is
            // cleared.
            button.ToolTip = pro && !window.R.LicenseActive ? "PRO 인증 후 사용할 수 있습니다." : null;
        }
    }
    sealed class StatusPanel
    {
        internal MainWindow window = null!;
        internal Func<StatusScene> source = null!;
        internal StatusScene? previous;
        internal Image art = null!;
        internal TextBlock title = null!;
        internal Border iconTile = null!, frame = null!;
        internal TextBlock hint = null!;
        internal ProgressBar progress = null!;

        internal StatusScene CurrentScene()
        {
            return ResolveStatusScene(window.R.Server.Snapshot,
                window.R.OperationName,
                SteamInstaller.IsInstalled(window.R.Profile.PathValue("install")));
        }

        /// <summary>
        /// Redraws the status panel from `source`. When the new scene compares equal to `previous`,
        /// nothing is touched, so repeated calls in an unchanged state are cheap.
        /// </summary>
        internal void Update()
        {
            var scene = source();
            if (scene == previous) return;
            previous = scene;
            art.Source = window.StatusIcon(scene);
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
    sealed class ActivationReview
    {
        internal ProActivationWindow? cancelled, rejected, accepted;
        internal string directory = "";
        internal List<string> checks = [];
        internal DispatcherOperation? completed;
        internal MainWindow window = null!;
        internal void Cancel(ProActivationWindow dialog)
        {
            cancelled = dialog;
            dialog.ActivationKeyPasswordBox.Password = "discarded-example";
            dialog.CancelActivationButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }
        internal Action<ProActivationCompletedWindow>? confirmCompleted;

        internal void Reject(ProActivationWindow dialog)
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
        internal void Accept(ProActivationWindow dialog)
        {
            accepted = dialog;
            dialog.ActivationKeyPasswordBox.Password = "T2-DEMO";
            // The completion handler is registered before the click, so it is in place when the
            // confirmation window appears.
            completed = window.ReviewDialog<ProActivationCompletedWindow>(confirmCompleted ??= ConfirmCompleted);
            dialog.ConfirmActivationButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }

        internal void ConfirmCompleted(ProActivationCompletedWindow confirmation)
        {
            SaveDialogCapture(confirmation, Path.Combine(directory, "pro-completed.png"));
            // The capture is saved before the window is closed through its confirm button.
            confirmation.ConfirmCompletedButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }
    }
    /// <summary>
    /// The setup wizard, where `step` runs from 0 to 2 and each change rebuilds the dialog through
    /// Render.
    /// </summary>
    sealed class SetupWizardDialog
    {
        internal int step = 0;
        internal MainWindow window = null!;
        internal Func<Task>? install;

        internal void Render()
        {
            UIElement body = step == 0
                ? Stack(window.LivePath("서버 설치 폴더  (한국어 폴더명은 사용할 수 없습니다)", "install", true), Gap(12), window.Toggle("설치 폴더와 저장 경로 연동", "followInstallPaths", ""), Gap(12), window.LivePath("월드 저장 폴더", "savedir", true))
                : step == 1
                    ? Stack(window.Field("서버 이름", "name"), Gap(12), window.Field("월드 이름", "world"), Gap(12), window.Toggle("서버 목록 공개", "public"), Gap(12), window.SecretField("접속 비밀번호", "password", "공개: 5자 이상 · 비공개: 생략 가능"), Gap(12), window.Info("코드 접속이 기본입니다. 공유기 포트포워딩 없이 친구를 초대하세요.", false))
                    : Stack(Pair("서버", window.state.Get("name", ""), "#3C5148"), Pair("월드", window.state.Get("world", ""), "#3C5148"), window.Info("설정을 저장하고 Valve SteamCMD로 전용 서버를 설치합니다. 설치 완료 후 UDP 방화벽 허용을 안내합니다.", false));
            // The title shows `step + 1` out of 3. The primary button reads "next" until step 2,
            // where it becomes "save settings · install" and calls Next.
            window.ShowDialog($"초기 설정 · {step + 1} / 3", step == 0 ? "서버와 월드를 보관할 경로를 선택하세요." : step == 1 ? "서버 이름과 접속 정보를 입력하세요." : "설치할 구성을 확인하세요.", body, step < 2 ? "다음" : "설정 저장 · 설치", Next, 580);
            // A "previous" button is added at the front of the modal buttons for steps 1 and 2
            // only. It is inserted after ShowDialog so it sits on the dialog just shown.
            if (step > 0) window.ModalButtons.Children.Insert(0, window.Btn("이전", () =>
            {
                step--;
                Render();
            }, null));
        }

        internal void Next()
        {
            // Before the last step, the primary button only advances and redraws.
            if (step < 2)
            {
                step++;
                Render();
                return;
            }
            window.HideDialog();
            // The install chain runs with pro false and refresh true.
            window.UiAsync(install ??= InstallAsync, false, true);
        }

        internal async Task InstallAsync()
        {
            // The steps are awaited in order: validate, save, switch to the console, install, then
            // firewall guidance. A later step starts only after the earlier one finishes.
            ConfigurationValidation.Validate(window.Draft(), true);
            await window.SaveLiveAsync();
            window.Navigate("console");
            await window.R.InstallAsync();
            await window.ShowFirewallSetupAsync();
        }

        internal void Back()
        {
            step--;
            Render();
        }
    }
    sealed partial class WorldActions
    {
        /// <summary>
        /// Actions for a single world. The open dialog is hidden before each follow-up prompt.
        /// </summary>
        internal MainWindow window = null!;
        internal WorldInfo world = null!;
        internal Func<string, Task>? renameTo;

        internal Task RenameAsync()
        {
            window.HideDialog();
            // The text prompt is prefilled with the current world name.
            return window.AskText("월드 이름 변경", "메타데이터와 파일·폴더 이름을 함께 변경하고 원본을 보관합니다.", world.Name, renameTo ??= RenameTo);
        }
        internal Task RenameTo(string name)
        {
            // A new `WorldRename` is created for each submitted name, so every rename carries its
            // own value.
            var rename = new WorldRename { actions = this, name = name };
            return window.R.MutateProAsync("월드 이름 변경", rename.RunAsync, true);
        }

        internal Task DeleteAsync()
        {
            window.HideDialog();
            return window.ConfirmLive("월드 삭제", "월드를 world-trash 보관 폴더로 이동합니다.", DeleteConfirmedAsync);
        }

        internal Task DeleteConfirmedAsync()
        {
            return window.R.MutateProAsync("월드 보관함으로 이동", Delete, true);
        }

        internal Task Delete(CancellationToken ct)
        {
            return window.R.Worlds.DeleteAsync(window.R.Profile, world, ct);
        }
    }
}
