/*
 * Checks a server endpoint for a newer build and, if the user agrees, downloads the package and
 * hands installation to a separate updater program. CheckForUpdatesAsync sends the current
 * version, parses the JSON reply into UpdateCheckResponse and, on a Yes, calls
 * DownloadAndLaunchUpdaterAsync. That method finds the updater and saves the package to a fixed
 * temp file. It then starts the updater elevated, passing this process's id, the package path and
 * the program folder, and exits the application. The isManualCheck flag decides whether failures
 * and "no update" results are shown or dropped silently.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace Dashboard.Services;

public class UpdateService
{
    public const string CURRENT_VERSION = "2.0.0";

    /// <summary>
    /// Rebuilt on every read from the form's current base address; trimming the trailing slash
    /// keeps a base ending in "/" from producing a double slash before the script name.
    /// </summary>
    private static string UPDATE_CHECK_URL =>
        Form1.DashboardUrl.TrimEnd('/') + "/api_check_update.php";
    /// <summary>
    /// One client is shared by the check and the download, since HttpClient is meant to be reused.
    /// </summary>
    private static readonly HttpClient _httpClient = new HttpClient();

    private static DialogResult ShowTopMostDialog(Form ownerForm, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
    {
        return DialogHelper.ShowTopMost(ownerForm, text, caption, buttons, icon);
    }

    public static async Task CheckForUpdatesAsync(Form ownerForm, bool isManualCheck = false)
    {
        try
        {
            var checkUrl = UPDATE_CHECK_URL + "?v=" + CURRENT_VERSION;
            var response = await _httpClient.GetAsync(checkUrl);
            
            if (!response.IsSuccessStatusCode)
            {
                if (isManualCheck)
                    ShowTopMostDialog(ownerForm, "Unable to connect to the update server.", "Notice", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string jsonResponse = await response.Content.ReadAsStringAsync();
            var updateInfo = JsonConvert.DeserializeObject<UpdateCheckResponse>(jsonResponse);

            // An update is offered only when the reply says so and carries a download address. A
            // reply with HasUpdate set but no address is treated as up to date and, on a manual
            // check, reported as the latest version.
            if (updateInfo != null && updateInfo.HasUpdate && !string.IsNullOrEmpty(updateInfo.DownloadUrl))
            {
                var msg = $"A new version ({updateInfo.LatestVersion}) is available!\n\n" +
                          $"Changelog:\n{updateInfo.Changelog}\n\n" +
                          "Do you want to download and install it now?";
                
                var result = ShowTopMostDialog(ownerForm, msg, "Dashboard Update", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                if (result == DialogResult.Yes)
                    await DownloadAndLaunchUpdaterAsync(updateInfo.DownloadUrl, ownerForm);
            }
            else if (isManualCheck)
            {
                ShowTopMostDialog(ownerForm, "You are using the latest version!", "Notice", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        catch (Exception ex)
        {
            // Errors from the request or JSON parsing are reported only on manual checks.
            if (isManualCheck)
                ShowTopMostDialog(ownerForm, "Check update error: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>Looks for the separate updater program next to the running program,
    /// in a flat layout or in an Updater\ subfolder.</summary>
    private static string? FindUpdaterExecutable()
    {
        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        // Candidates are checked in order, and the first existing file wins.
        foreach (var candidate in new[]
        {
            Path.Combine(baseDir, "Updater.exe"),
            Path.Combine(baseDir, "DashboardUpdater.exe"),
            Path.Combine(baseDir, "Updater", "Updater.exe"),
        })
            if (File.Exists(candidate)) return candidate;
        return null;
    }

    public static async Task DownloadAndLaunchUpdaterAsync(string downloadUrl, Form? ownerForm = null)
    {
        try
        {
            // The program only downloads the update, then starts the separate updater program
            // with this process id, the downloaded package and the program folder, and exits.
            var updaterExe = FindUpdaterExecutable();
            if (updaterExe == null)
            {
                var r = ShowTopMostDialog(ownerForm, "Updater.exe was not found next to Dashboard.exe:\n" +
                    AppDomain.CurrentDomain.BaseDirectory + "\n\nThe automatic update cannot run. Do you want to open the download page to update manually?", "Error", MessageBoxButtons.YesNo, MessageBoxIcon.Error);
                if (r == DialogResult.Yes)
                {
                    try
                    {
                        // Without the updater, the download address itself is opened in the shell
                        // for a manual update.
                        Process.Start(new ProcessStartInfo { FileName = downloadUrl, UseShellExecute = true });
                        return;
                    }
                    catch (Exception ex)
                    {
                        ShowTopMostDialog(ownerForm, "Unable to open the download page: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                }
                return;
            }

            // The fixed folder and file name mean each download overwrites the previous package.
            string tempDir = Path.Combine(Path.GetTempPath(), "temp_patch");
            if (!Directory.Exists(tempDir)) Directory.CreateDirectory(tempDir);
            string zipPath = Path.Combine(tempDir, "patch.zip");

            var dlBytes = await _httpClient.GetByteArrayAsync(downloadUrl);
            File.WriteAllBytes(zipPath, dlBytes);

            int dashboardProcessId = Process.GetCurrentProcess().Id;
            // BaseDirectory ends in a backslash; left in place, it would sit before the closing
            // quote in the argument string and, under Windows argument parsing, escape that quote.
            var targetDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');

            // With pid 4120 and folder C:\App, the arguments become --pid 4120 --zip
            // "<temp>\temp_patch\patch.zip" --target "C:\App" --restart.
            var psi = new ProcessStartInfo
            {
                FileName = updaterExe,
                Arguments = $"--pid {dashboardProcessId} --zip \"{zipPath}\" --target \"{targetDir}\" --restart",
                UseShellExecute = true,
                Verb = "runas",   // elevates the updater
            };
            Process.Start(psi);

            // Exit is reached only after Process.Start has returned; a cancelled elevation prompt
            // throws instead, so the application stays open and shows the warning below.
            Application.Exit();
        }
        catch (Win32Exception wex) when (wex.NativeErrorCode == 1223)
        {
            // User dismissed the admin prompt for the updater (Win32 1223 = ERROR_CANCELLED).
            ShowTopMostDialog(ownerForm, "The Administrator permission request was cancelled, so the update could not be installed.", "Update cancelled", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            ShowTopMostDialog(ownerForm, "Error downloading update: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
