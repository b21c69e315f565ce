/*
 * Makes sure the WebView2 runtime is present before the interface needs it. EnsureRuntime returns
 * at once if a browser version is reported. Otherwise it asks the user, runs RunInstaller on a
 * worker thread behind a modal progress window, and then checks the runtime again. RunInstaller
 * uses a setup program placed next to the executable, or downloads one to the temp folder, then
 * runs it silently and waits for it. A failed install ends in an offer to open the manual download
 * page and a false result.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Drawing;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Dashboard.Services;

public static class WebView2Bootstrapper
{
    public const string SetupFileName = "MicrosoftEdgeWebView2Setup.exe";
    public const string SetupDownloadUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

    public static bool IsRuntimeInstalled()
    {
        try
        {
            // The call throws when no runtime is found, and the catch turns that into false.
            var version = CoreWebView2Environment.GetAvailableBrowserVersionString();
            return !string.IsNullOrEmpty(version);
        }
        catch
        {
            return false;
        }
    }

    public static bool EnsureRuntime()
    {
        if (IsRuntimeInstalled()) return true;

        var result = DialogHelper.ShowTopMost(
            "GameHub - Dashboard cần Microsoft Edge WebView2 Runtime để hiển thị giao diện.\n\n" +
            "Máy của bạn hiện chưa có thành phần này.\n\n" +
            "Bạn có muốn cài đặt ngay bây giờ không? (quá trình chỉ mất 1-2 phút)",
            "Thiếu WebView2 Runtime",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning);

        // Any answer but Yes returns false without installing.
        if (result != DialogResult.Yes) return false;

        bool success;
        // ShowDialog blocks until the form closes itself when the work finishes; Success stays
        // false unless the worker set it.
        using (var progressForm = new InstallProgressForm(RunInstaller))
        {
            progressForm.ShowDialog();
            success = progressForm.Success;
        }

        // Exit code 0 alone is not enough; the runtime must also be detectable afterwards.
        if (success && IsRuntimeInstalled()) return true;

        var openWebPage = DialogHelper.ShowTopMost(
            "Cài đặt WebView2 Runtime không thành công.\n\n" +
            "Bạn có muốn mở trang tải của Microsoft để cài thủ công không?",
            "Cài đặt thất bại",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Error);
        if (openWebPage == DialogResult.Yes)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://developer.microsoft.com/microsoft-edge/webview2/",
                    UseShellExecute = true
                });
            }
            catch { }
        }

        return false;
    }

    private static bool RunInstaller()
    {
        var installerPath = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory, SetupFileName);
        // A setup program shipped beside the executable is preferred over downloading one.
        if (!File.Exists(installerPath))
        {
            installerPath = DownloadInstaller();
            if (installerPath == null) return false;
        }

        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = installerPath,
                Arguments = "/silent /install",
                UseShellExecute = true
            };
            using var proc = Process.Start(psi);
            if (proc == null) return false;
            // Waits up to 600000 ms, or ten minutes; on timeout the result is false and the
            // installer is left running.
            if (!proc.WaitForExit(600000)) return false;
            return proc.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    private static string? DownloadInstaller()
    {
        try
        {
            var tempPath = Path.Combine(Path.GetTempPath(), SetupFileName);
            using (var http = new HttpClient())
            {
                http.Timeout = TimeSpan.FromMinutes(5);
                // Blocking on the download is acceptable here because this runs on the progress
                // form's worker thread, not the UI thread; the client gives up after five minutes.
                var data = http.GetByteArrayAsync(SetupDownloadUrl).GetAwaiter().GetResult();
                File.WriteAllBytes(tempPath, data);
            }
            return tempPath;
        }
        catch
        {
            return null;
        }
    }

    private sealed class InstallProgressForm : Form
    {
        private readonly Func<bool> _work;
        public bool Success { get; private set; }

        public InstallProgressForm(Func<bool> work)
        {
            _work = work;
            Text = "GameHub - Dashboard";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            // With no control box there is no close button, so the dialog is meant to be closed by
            // the worker's callback.
            ControlBox = false;
            ShowInTaskbar = false;
            TopMost = true;
            ClientSize = new Size(420, 110);

            var label = new Label
            {
                Text = "Đang cài đặt Microsoft Edge WebView2 Runtime...\nVui lòng không tắt cửa sổ này.",
                Location = new Point(20, 18),
                Size = new Size(380, 40),
                AutoSize = false
            };
            var bar = new ProgressBar
            {
                Style = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 30,
                Location = new Point(20, 65),
                Size = new Size(380, 20)
            };
            Controls.Add(label);
            Controls.Add(bar);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The work runs off the UI thread so the marquee keeps animating. BeginInvoke then
            // sets Success and closes the form on the UI thread, which ends ShowDialog. The inner
            // catch covers a form that can no longer accept invocations.
            Task.Run(() =>
            {
                bool ok;
                try { ok = _work(); }
                catch { ok = false; }
                try
                {
                    BeginInvoke((MethodInvoker)delegate
                    {
                        Success = ok;
                        Close();
                    });
                }
                catch { }
            });
        }
    }
}
