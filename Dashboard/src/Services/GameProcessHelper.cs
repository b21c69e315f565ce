/*
 * Lists running game clients by walking every top-level window once and recording, per process
 * whose name equals GameProcessName, the first window that has a title and, when visibleOnly is
 * set, is visible. Results collect in a PID-keyed dictionary filled inside the EnumWindows
 * callback, then come back sorted by PID. ExtractCharacterName turns such a window title into a
 * display label.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Dashboard.Services
{
    /// <summary>
    /// Finds the game clients by their top-level windows: one window per process named
    /// GameProcessName, the first one with a title.
    /// </summary>
    public static class GameProcessHelper
    {
        public const string GameProcessName = "main";

        /// <summary>
        /// Captures the text between the first '[' and the next ']', so "Game [ Alice ] x" yields "
        /// Alice ", trimmed later to "Alice".
        /// </summary>
        private static readonly Regex CharNameRegex = new Regex(@"\[(?<char>[^\]]+)\]", RegexOptions.Compiled);

        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "EnumWindows")]
        private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        [DllImport("user32.dll", CharSet = CharSet.Auto, EntryPoint = "GetWindowText")]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        public static List<GameProcessInfo> GetGameProcessInfos(bool visibleOnly)
        {
            var found = new Dictionary<int, GameProcessInfo>();
            EnumWindows((hWnd, _) =>
            {
                GetWindowThreadProcessId(hWnd, out uint pid);
                // A PID already recorded is skipped here, before any title read, so only the first
                // qualifying window of each process counts.
                if (pid == 0 || found.ContainsKey((int)pid)) return true;
                if (visibleOnly && !OverlayManager.IsWindowVisible(hWnd)) return true;

                var title = new StringBuilder(512);
                // Untitled windows are passed over without recording anything, leaving a later
                // titled window of the same process free to be chosen.
                if (GetWindowText(hWnd, title, title.Capacity) == 0) return true;
                try
                {
                    var process = Process.GetProcessById((int)pid);
                    // Other processes are never recorded, so each of their windows repeats this
                    // lookup.
                    if (process.ProcessName == GameProcessName)
                    {
                        found[(int)pid] = new GameProcessInfo
                        {
                            Pid = (int)pid,
                            HWnd = hWnd,
                            WindowTitle = title.ToString(),
                            ProcessName = process.ProcessName,
                            Process = process
                        };
                    }
                }
                catch (ArgumentException)
                {
                    // The process has ended since its window was listed.
                }
                // Returning true keeps EnumWindows going; false would end the walk early.
                return true;
            }, IntPtr.Zero);
            // Enumeration follows window order, not PID order; sorting gives callers a stable
            // order.
            return found.Values.OrderBy(info => info.Pid).ToList();
        }

        /// <summary>
        /// The first [...] in the title, trimmed; "PID n" when the title has none.
        /// </summary>
        public static string ExtractCharacterName(string title, int pid)
        {
            var match = CharNameRegex.Match(title ?? string.Empty);
            return match.Success ? match.Groups["char"].Value.Trim() : "PID " + pid;
        }
    }
}
