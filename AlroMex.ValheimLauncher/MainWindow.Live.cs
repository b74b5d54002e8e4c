/*
 * Shared builders and actions of the live pages. LivePage hands each page key to its Live*
 * builder, or shows the PRO lock page for a PRO page while the licence is inactive. The field
 * builders write into the same state draft as the review-mode Field, Toggle and Select; the
 * dialogs reuse ShowDialog, and their confirmed work runs through UiAsync, which shows errors.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using AlroMex.ValheimLauncher.Core;

namespace AlroMex.ValheimLauncher;

public partial class MainWindow
{
    /// <summary>
    /// A PRO page without an active licence shows only the lock message: no inputs and no page
    /// actions.
    /// </summary>
    private UIElement LivePage(string id)
    {
        if (IsProPage(id) && !R.LicenseActive)
        {
            PageMeta(pages.First(p => p.Key == id).Title + " · PRO 전용 기능");
            return Card("PRO 기능", "PRO MEMBERSHIP", Stack(T("PRO 인증 후 사용할 수 있습니다", 18, "#344D40", true), Gap(10),
                T("왼쪽 아래 PRO 활성화에서 키를 인증하면 이 화면을 사용할 수 있습니다.", 12, "#7B867D")), "\uE72E");
        }
        return id switch
        {
            "dashboard" => LiveDashboard(), "install" => LiveInstall(), "settings" => LiveSettings(), "console" => LiveConsole(),
            "modifiers" => LiveModifiers(), "worlds" => LiveWorlds(), "players" => LivePlayers(), "mods" => LiveMods(),
            "backups" => LiveBackups(), "automation" => LiveAutomation(), "discord" => LiveDiscord(),
            _ => throw new ArgumentOutOfRangeException(nameof(id), id, "Unknown page.")
        };
    }

    /// <summary>
    /// A titled panel: an icon glyph, the title and a small subtitle above the content.
    /// </summary>
    private static Border Card(string title, string subtitle, UIElement content, string icon)
    {
        var glyph = T(icon, 17, "#9B8051"); glyph.FontFamily = new FontFamily("Segoe MDL2 Assets"); glyph.Margin = new Thickness(0, 0, 10, 0); glyph.VerticalAlignment = VerticalAlignment.Top;
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 16) };
        header.Children.Add(glyph); header.Children.Add(Stack(T(title, 17, "#344D40", true), Gap(4), T(subtitle, 10, "#8B9389")));
        return new Border { Background = B("#FAFAF5"), BorderBrush = B("#C8CDBF"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(7), Padding = new Thickness(22, 18, 22, 20), Child = Stack(header, content) };
    }

    /// <summary>
    /// Field with a rule: the input's border turns red while valid returns false. The value is
    /// still written to the draft; saving validates it.
    /// </summary>
    private FrameworkElement Field(string title, string key, string hint, Func<string, bool> valid)
    {
        var input = Input(key);
        AutomationProperties.SetName(input, title);
        var normal = input.BorderBrush;
        void Mark() => input.BorderBrush = valid(input.Text) ? normal : B("#B14732");
        input.TextChanged += (_, _) => Mark(); Mark();
        return FieldShell(title, input, hint);
    }

    /// <summary>
    /// A password box bound to state.Values[key], like PasswordField. guard hooks the running-server
    /// edit guard; valid marks the box as Field does.
    /// </summary>
    private FrameworkElement SecretField(string title, string key, string hint = "", bool guard = true, Func<string, bool>? valid = null)
    {
        var box = new PasswordBox { Password = state.Get(key, "") };
        AutomationProperties.SetName(box, title); AutomationProperties.SetAutomationId(box, "field-" + key);
        if (guard) GuardServerSetting(box, key);
        var normal = box.BorderBrush;
        void Mark() { if (valid is not null) box.BorderBrush = valid(box.Password) ? normal : B("#B14732"); }
        box.PasswordChanged += (_, _) => { state.Values[key] = box.Password; Mark(); }; Mark();
        return FieldShell(title, box, hint);
    }

    /// <summary>
    /// A path input with a picker: a folder picker and "기본폴더" (the value of a fresh profile)
    /// for folders, a save-file picker otherwise. Both buttons respect the running-server guard.
    /// </summary>
    private FrameworkElement LivePath(string title, string key, bool folder = false)
    {
        var input = Input(key);
        AutomationProperties.SetName(input, title);
        var buttons = Actions(Btn(folder ? "폴더 선택" : "파일 선택", () =>
        {
            if (ServerEditPolicy.RequiresStopped(key) && StopEditIfRunning()) return;
            var path = folder ? PickFolder() : SaveFile(Path.GetFileName(input.Text), "모든 파일|*.*");
            if (path is not null) input.Text = path;
        }));
        if (folder) buttons.Children.Add(Btn("기본폴더", () =>
        {
            if (ServerEditPolicy.RequiresStopped(key) && StopEditIfRunning()) return;
            // A fresh profile carries the defaults; its own id in per-profile paths is swapped for
            // the current profile's.
            var defaults = ServerProfile.Create(R.Store.Root, R.Profile.Label);
            input.Text = defaults.Get(key).Replace(defaults.Id.ToString("N"), R.Profile.Id.ToString("N"));
        }));
        buttons.Margin = new Thickness(8, 0, 0, 0);
        var row = new DockPanel(); DockPanel.SetDock(buttons, Dock.Right); row.Children.Add(buttons); row.Children.Add(input);
        return FieldShell(title, row);
    }

    /// <summary>
    /// A static bar for a fraction from 0 to 1.
    /// </summary>
    private static ProgressBar Progress(double value) => new() { Minimum = 0, Maximum = 1, Value = value, Height = 6, Foreground = B("#AA9463"), Background = B("#E2E7DC") };

    /// <summary>
    /// The live Confirm: the action runs only after the confirm button, through UiAsync, so its
    /// errors become dialogs and the page is rebuilt afterwards.
    /// </summary>
    private Task ConfirmLive(string label, string details, Func<Task> action)
    {
        ShowDialog(label, details, null, "확인", () => { HideDialog(); _ = UiAsync(action, false, true); }, 580);
        return Task.CompletedTask;
    }

    private Task Detail(string title, string text)
    {
        ShowDialog(title, "", new ScrollViewer { Content = Code(text), MaxHeight = 420, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, "확인", null, 580);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Asks for one line of text; the trimmed value goes to done through UiAsync after the dialog
    /// closes.
    /// </summary>
    private Task AskText(string title, string description, string initial, Func<string, Task> done)
    {
        var input = new TextBox { Text = initial };
        AutomationProperties.SetName(input, title); AutomationProperties.SetAutomationId(input, "ask-text");
        ShowDialog(title, description, input, "확인", () => { var value = input.Text.Trim(); HideDialog(); _ = UiAsync(() => done(value), false, true); }, 580);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The pickers return null when cancelled.
    /// </summary>
    private string? PickFile(string filter)
    {
        var dialog = new OpenFileDialog { Filter = filter, CheckFileExists = true };
        return dialog.ShowDialog(this) == true ? dialog.FileName : null;
    }

    private string? PickFolder()
    {
        var dialog = new OpenFolderDialog();
        return dialog.ShowDialog(this) == true ? dialog.FolderName : null;
    }

    private string? SaveFile(string name, string filter)
    {
        var dialog = new SaveFileDialog { FileName = name, Filter = filter };
        return dialog.ShowDialog(this) == true ? dialog.FileName : null;
    }

    private Task OpenLocation(string path)
    {
        if (!Directory.Exists(path) && !File.Exists(path)) throw new DirectoryNotFoundException("폴더가 아직 없습니다: " + path);
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
        return Task.CompletedTask;
    }

    private Task OpenUrl(string url)
    {
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
        return Task.CompletedTask;
    }

    private Task CopyText(string text)
    {
        Clipboard.SetText(text); ToastMessage("클립보드에 복사했습니다.");
        return Task.CompletedTask;
    }

    /// <summary>
    /// The launch line of the current draft, with the password hidden.
    /// </summary>
    private Task CommandLive() => Detail("서버 실행 인수", "valheim_server.exe " + string.Join(" ", R.BuildLaunchArguments(Draft())));

    /// <summary>
    /// A missing installation explains itself and offers the install page instead of starting.
    /// </summary>
    private async Task StartLiveAsync()
    {
        if (!SteamInstaller.IsInstalled(R.Profile.PathValue("install")))
        {
            ShowDialog("서버 설치 필요", "서버를 먼저 설치해야 시작할 수 있습니다. 설치 · 업데이트 화면에서 설치하거나 기존 설치 폴더를 연결해 주세요.", null, "설치 화면으로", () => { HideDialog(); Navigate("install"); }, 580);
            return;
        }
        await R.StartAsync();
    }

    /// <summary>
    /// Re-evaluates the bindings of the current page only.
    /// </summary>
    private void ApplyLiveBindings()
    {
        foreach (var update in liveBindings.ToArray()) update();
    }
}
