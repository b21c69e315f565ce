/*
 * Turns a numeric command plus up to four loosely typed arguments, which script code passes in
 * through a COM-visible object, into actions on the main form: notifications, window and overlay
 * control, character selection, settings toggles and closing. Each argument is first flattened to
 * a string, with null becoming empty. Each command then forwards those strings to a form method or
 * to one of the three private helpers here. The helpers open web addresses in the shell, patch one
 * comma-separated slot of a settings file, or start a local guide program. Failures are swallowed,
 * and the caller gets true back except when the one query command returns its JSON.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Dashboard.Services;

namespace Dashboard.Interop;

/// <summary>
/// COM visibility is what lets a script host reach the public method below; the class keeps no
/// state besides the form it drives.
/// </summary>
[ComVisible(true)]
public class DashboardJsBridge
{
    private readonly Form1 _form;

    public DashboardJsBridge(Form1 form)
    {
        _form = form;
    }

    public object exeFunctionAwesomium(object arg0, object? arg1 = null, object? arg2 = null, object? arg3 = null, object? arg4 = null)
    {
        try
        {
            // Convert.ToInt32 accepts numbers or numeric strings; a value it cannot convert
            // throws, lands in the catch, and the call still returns true. Codes with no matching
            // case do nothing.
            int command = Convert.ToInt32(arg0);
            string strArg1 = arg1?.ToString() ?? string.Empty;
            string strArg2 = arg2?.ToString() ?? string.Empty;
            string strArg3 = arg3?.ToString() ?? string.Empty;
            string strArg4 = arg4?.ToString() ?? string.Empty;

            switch (command)
            {
                case 0: // Show Balloon Message
                    _form.ShowBalloonTip("GameHub - Dashboard", strArg1);
                    break;
                case 1: // Open URL
                    // An empty argument falls back to a fixed site address; a non-empty one must
                    // still pass the scheme check in OpenUrl.
                    OpenUrl(string.IsNullOrEmpty(strArg1) ? "https://zennotra.gg" : strArg1);
                    break;
                case 2: // Open Discord
                    OpenUrl(string.IsNullOrEmpty(strArg1) ? "https://zennotra.gg/discord" : strArg1);
                    break;
                case 3: // Save Dashboard.ini setting
                    SaveDashboardIni(strArg1, strArg2);
                    break;
                case 4: // Open Build URL
                    if (!string.IsNullOrEmpty(strArg1)) OpenUrl(strArg1);
                    break;
                case 5: // Top Notification
                    _form.ShowBalloonTip(strArg1, strArg2);
                    break;
                case 6: // Scan Characters
                    _form.ScanAndLoadGameCharacters();
                    break;
                case 7: // Hide Window
                    _form.HideGameWindow(strArg1, strArg2, strArg3);
                    break;
                case 8: // Show Window
                    _form.ShowGameWindow(strArg1, strArg2, strArg3);
                    break;
                case 9: // Kill Window
                    _form.KillGameProcess(strArg1, strArg2);
                    break;
                case 10: // Launch PlayGuide / Open Custom URL
                    // An http or https argument opens that address; anything else, including no
                    // argument, starts the local guide program instead.
                    if (!string.IsNullOrEmpty(strArg1) &&
                        (strArg1.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                         strArg1.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
                    {
                        OpenUrl(strArg1);
                    }
                    else
                    {
                        LaunchPlayGuide();
                    }
                    break;
                case 11: // Toggle Shaders
                    _form.ToggleShaderState();
                    break;
                case 12: // ShowMessage
                    MessageBox.Show(strArg1, string.IsNullOrEmpty(strArg2) ? "Notice" : strArg2, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    break;
                case 13: // CopyToClipboard
                    if (!string.IsNullOrEmpty(strArg1))
                    {
                        // Clipboard access needs the form's UI thread, so the text is set through
                        // Invoke rather than on the calling thread.
                        _form.Invoke(new MethodInvoker(() => { Clipboard.SetText(strArg1); }));
                    }
                    break;
                case 14: // ArrangeWindows
                    _form.ArrangeGameWindows(strArg1);
                    break;
                case 15: // SelectChar
                    _form.SelectCharacter(strArg1, strArg2, strArg3, strArg4);
                    break;
                case 16: // ToggleCompactMode
                    // Flags read "1" or any casing of "true" as on; anything else, including an
                    // empty string, is off. The boolean commands below use the same rule.
                    _form.ToggleCompactMode(strArg1 == "1" || strArg1.ToLower() == "true");
                    break;
                case 17: // DragWindow
                    _form.DragWindow();
                    break;
                case 18: // SetTopMost
                    _form.SetTopMost(strArg1 == "1" || strArg1.ToLower() == "true");
                    break;
                case 19: // SetNotificationsEnabled
                    _form.SetNotificationsEnabled(strArg1 == "1" || strArg1.ToLower() == "true");
                    break;
                case 20: // SetSoundEnabled
                    _form.SetSoundEnabled(strArg1 == "1" || strArg1.ToLower() == "true");
                    break;
                case 21: // ToggleOverlayForCharacter
                    _form.ToggleOverlayForCharacter(strArg1, strArg2 == "1" || strArg2.ToLower() == "true");
                    break;
                case 22: // SetNextEvent
                    _form.SetNextEvent(strArg1);
                    break;
                case 23: // SetSelectedDiscordCharacter
                    _form.SetSelectedDiscordCharacter(strArg1);
                    break;
                case 24: // UpdateDiscordConfig
                    _form.UpdateDiscordConfig(strArg1);
                    break;
                case 25: // SetOverlayStyleForCharacter
                    _form.SetOverlayStyleForCharacter(strArg1, strArg2 == "1" || strArg2.ToLower() == "true");
                    break;
                case 26: // SetOverlayShowCharNameForCharacter
                    _form.SetOverlayShowCharNameForCharacter(strArg1, strArg2 == "1" || strArg2.ToLower() == "true");
                    break;
                case 27: // SetOverlayAutoHideOnHoverForCharacter
                    _form.SetOverlayAutoHideOnHoverForCharacter(strArg1, strArg2 == "1" || strArg2.ToLower() == "true");
                    break;
                case 28: // ShowDonateOverlay
                    _form.ShowDonateOverlay(strArg1);
                    break;
                case 29: // GetActiveCharacters
                    // This is the only case that returns something other than true; the JSON
                    // string comes straight from the form.
                    return _form.GetActiveCharactersJson();
                case 1993: // Close Dashboard
                    // Closing goes through Invoke so the form is shut down on its own thread; the
                    // call then falls through to return true.
                    _form.Invoke(new MethodInvoker(() => { _form.Close(); }));
                    break;
            }
        }
        catch (Exception)
        {
        }

        // Reached after every other command, after unknown codes and after any exception.
        return true;
    }
    private void OpenUrl(string url)
    {
        // Only web addresses go to the shell, so the page cannot start a local file or another
        // protocol's handler.
        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return;
        try
        {
            // Shell execution hands the address to the default browser; a start failure is
            // ignored.
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Rewrites one slot in a file of single-character values, each followed by a comma. Example:
    /// indexStr "3" gives charIndex 6, so in "1,1,1,1,0," the pair "1," at position 6 is replaced
    /// by valStr + ","; with valStr "0" the file becomes "1,1,1,0,0,". valStr must be one character
    /// for later slots to keep their positions.
    /// </summary>
    private void SaveDashboardIni(string indexStr, string valStr)
    {
        try
        {
            // ini index is ::2 due to comma separator, e.g. "0,1,1," -> char 0 is '0', char 1 is ','.
            string iniPath = @".\Dashboard.ini";
            // The relative path resolves against the process's current directory; a missing file
            // is first created with every slot set to 1.
            if (!File.Exists(iniPath))
            {
                // Generate default settings
                File.WriteAllText(iniPath, "1,1,1,1,1,1,1,1,1,1,1,1,1,1,1,1,1,1,1,1,1,1,1,1,1,1,1,1,1,1,1,1,1,1,1,1,1,1,1,1,");
            }

            string iniContent = File.ReadAllText(iniPath);
            int charIndex = 2 * int.Parse(indexStr);
            // An index past the end of the file leaves it unchanged; a non-numeric index throws in
            // int.Parse and is swallowed below.
            if (charIndex < iniContent.Length)
            {
                string newContent = iniContent.Remove(charIndex, 2).Insert(charIndex, valStr + ",");
                File.WriteAllText(iniPath, newContent);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Tries the guide program in the current directory, then in a Dashboard subfolder, and shows
    /// an error box if neither exists or starting it throws.
    /// </summary>
    private void LaunchPlayGuide()
    {
        try
        {
            string primaryPath = @".\PlayGuide.exe";
            string fallbackPath = @".\Dashboard\PlayGuide.exe";

            if (File.Exists(primaryPath))
            {
                Process.Start(new ProcessStartInfo(primaryPath) { UseShellExecute = true });
            }
            else if (File.Exists(fallbackPath))
            {
                Process.Start(new ProcessStartInfo(fallbackPath) { UseShellExecute = true });
            }
            else
            {
                MessageBox.Show("PlayGuide.exe not found!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error launching PlayGuide: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
