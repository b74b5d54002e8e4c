/*
 * Picks a start-up mode from the first argument. The stop-signal and firewall modes each do one
 * job and exit with code 0 or 1. The capture modes and the normal mode build and show the main
 * window. Only the normal mode takes the named mutex, so capture runs can work alongside a running
 * launcher.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media;

namespace AlroMex.ValheimLauncher;

public partial class App : Application {
    Mutex? instance;
    async void OnStartup(object? sender, StartupEventArgs e) {
        if (e.Args.Length > 0 && e.Args[0] == "--signal-stop") {
            // Needs exactly a process id and start ticks; a parse failure short-circuits, so
            // SignalStop is skipped and the exit code is 1.
            bool ok = e.Args.Length == 3 && Int32.TryParse(e.Args[1], out var processId) &&
                Int64.TryParse(e.Args[2], out var startUtcTicks) &&
                Core.ProcessTools.SignalStop(processId, startUtcTicks);
            Shutdown(ok ? 0 : 1);
            return;
        }
        if (e.Args.Length > 0 && e.Args[0] == "--configure-firewall") {
            try {
                // Any bad argument or exception from Apply ends in exit code 1.
                if (e.Args.Length != 4 || !Guid.TryParse(e.Args[1], out var instanceId) || !Int32.TryParse(e.Args[3], out var port))
                    throw new ArgumentException("잘못된 방화벽 설정 요청입니다.");
                Core.FirewallService.Apply(instanceId, e.Args[2], port);
                Shutdown(0);
            } catch {
                Shutdown(1);
            }
            return;
        }
        bool reviewCapture = e.Args.Length > 0 && e.Args[0] == "--capture";
        // Without a folder argument, --capture-live is not a capture run and falls through to the
        // normal single-instance start.
        bool liveCapture = e.Args.Length > 1 && e.Args[0] == "--capture-live";
        if (reviewCapture || liveCapture)
            RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
        if (!reviewCapture && !liveCapture) {
            // created is false when another normal instance already owns the mutex, so this one
            // shows the message and exits with 0.
            instance = new Mutex(true, @"Local\AlroMex.TalsaNex.Runtime", out bool created);
            if (!created) {
                System.Windows.MessageBox.Show("TalsaNex 구동기가 이미 실행 중입니다.", "TalsaNex");
                Shutdown(0);
                return;
            }
        }
        MainWindow window;
        try {
            // For example, the argument out becomes the absolute path of out/capture-data.
            string? reviewData = liveCapture ? Path.GetFullPath(Path.Combine(e.Args[1], "capture-data")) : null;
            window = new MainWindow(reviewCapture, reviewData);
        } catch (Exception ex) {
            System.Windows.MessageBox.Show("구동기를 열지 못했습니다. 기존 설정 파일은 보존됩니다.\n\n" + ex.Message, "TalsaNex");
            Shutdown(1);
            return;
        }
        MainWindow = window;
        window.Show();
        if (liveCapture) {
            try {
                await window.CaptureLiveAsync(e.Args[1]);
                Shutdown(0);
            } catch (Exception ex) {
                File.WriteAllText("capture-error.txt", ex.ToString());
                Shutdown(1);
            }
            return;
        }
        if (reviewCapture) {
            try {
                // Without a folder argument, screenshots go to artifacts/screenshots under the
                // working directory.
                await window.CaptureReviewAsync(e.Args.Length > 1 ? e.Args[1] : "artifacts/screenshots");
                Shutdown(0);
            } catch (Exception ex) { File.WriteAllText("capture-error.txt", ex.ToString()); Shutdown(1); }
        }
    }
    /// <summary>
    /// instance is null in helper and capture modes.
    /// </summary>
    protected override void OnExit(ExitEventArgs e) { instance?.Dispose(); base.OnExit(e); }
}
