/*
 * Keeps one small overlay window floating over each tracked game client window and moves it along
 * with that window. UpdateOverlays takes the current client list and does three things: it creates
 * an overlay per process id, refreshes each overlay's text and style, and closes overlays whose
 * process is gone. A 50 ms UI timer then places each overlay relative to its game window, sets its
 * z-order, and shows or hides it. Per-character settings live in name-keyed sets; the setters
 * change them, and both UpdateOverlays and the timer read them, so a setting follows a character
 * across process restarts. An overlay appears only after its character is enabled through
 * SetOverlayState.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Dashboard.Services
{
    /// <summary>
    /// Manages transparent overlay windows for tracked game clients.
    /// </summary>
    public class OverlayManager : IDisposable
    {
        /// <summary>
        /// Live state for one game process: its overlay form, the game window it tracks, and the
        /// character name used to look up settings. UpdateOverlays refreshes the handle and name on
        /// every call.
        /// </summary>
        private class OverlayItem
        {
            public GameOverlayForm Form { get; set; }
            public IntPtr HWnd { get; set; }
            public string CharName { get; set; }
        }

        private readonly Form _mainForm;
        private readonly System.Windows.Forms.Timer _syncTimer;
        /// <summary>
        /// Overlays are keyed by game process id, so a new process for the same character gets a
        /// new form.
        /// </summary>
        private readonly Dictionary<int, OverlayItem> _overlays = new Dictionary<int, OverlayItem>();
        /// <summary>
        /// Character names whose overlay may be shown. Names not in the set stay hidden, and
        /// HideAll empties the set.
        /// </summary>
        private readonly HashSet<string> _enabledOverlays = new HashSet<string>();
        /// <summary>
        /// Character names shown in compact style; a name not in the set uses the full style.
        /// </summary>
        private readonly HashSet<string> _compactOverlays = new HashSet<string>();
        // Overlays whose character-name line should be hidden — kept as
        // exceptions because the default is to SHOW the name.
        private readonly HashSet<string> _hiddenCharNameOverlays = new HashSet<string>();
        // Overlays whose auto-hide-on-hover is disabled — kept as exceptions
        // because the default is to AUTO-HIDE on hover.
        private readonly HashSet<string> _disabledHoverHideOverlays = new HashSet<string>();

        /// <summary>
        /// Index for the owner-window slot, used once per overlay to make the game window its
        /// owner.
        /// </summary>
        private const int GWLP_HWNDPARENT = -8;

        [DllImport("user32.dll", SetLastError = true, EntryPoint = "SetWindowLong")]
        private static extern IntPtr SetWindowLong32(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        [DllImport("user32.dll", SetLastError = true, EntryPoint = "SetWindowLongPtr")]
        private static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        /// <summary>
        /// Picks the export by pointer size. A 32-bit process (IntPtr.Size 4) calls SetWindowLong,
        /// because user32 exports SetWindowLongPtr only for 64-bit code.
        /// </summary>
        public static IntPtr SetWindowLong(IntPtr hWnd, int nIndex, IntPtr dwNewLong)
        {
            return IntPtr.Size == 4 ? SetWindowLong32(hWnd, nIndex, dwNewLong)
                                    : SetWindowLongPtr(hWnd, nIndex, dwNewLong);
        }

        [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
        public static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
        public static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "IsIconic")]
        public static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        [DllImport("user32.dll", SetLastError = true, EntryPoint = "SetWindowPos")]
        private static extern bool SetWindowPos(
            IntPtr hWnd,
            IntPtr hWndInsertAfter,
            int X,
            int Y,
            int cx,
            int cy,
            uint uFlags);

        /// <summary>
        /// Insert-after values for SetWindowPos. Topmost puts the overlay above all non-topmost
        /// windows; not-topmost drops it back into the normal band.
        /// </summary>
        private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        private static readonly IntPtr HWND_NOTOPMOST = new IntPtr(-2);
        /// <summary>
        /// With SWP_NOSIZE the cx and cy arguments are ignored, so the overlay keeps whatever size
        /// the form gave itself.
        /// </summary>
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOACTIVATE = 0x0010;
        private const uint SWP_SHOWWINDOW = 0x0040;

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// Starts the sync timer at once. A WinForms timer raises Tick through the message loop of
        /// the thread that created it.
        /// </summary>
        public OverlayManager(Form mainForm)
        {
            _mainForm = mainForm;
            _syncTimer = new System.Windows.Forms.Timer();
            _syncTimer.Interval = 50; // Sync position every 50ms
            _syncTimer.Tick += OnSyncTimerTick;
            _syncTimer.Start();
        }

        /// <summary>
        /// Only changes the set. The next timer tick, at most about 50 ms later, shows or hides the
        /// overlay.
        /// </summary>
        public void SetOverlayState(string charName, bool enable)
        {
            if (enable)
            {
                _enabledOverlays.Add(charName);
            }
            else
            {
                _enabledOverlays.Remove(charName);
            }
        }

        /// <summary>
        /// Stores the style and pushes it to any live overlay with that character name. Overlays
        /// created later pick it up from UpdateOverlays.
        /// </summary>
        public void SetOverlayStyle(string charName, bool compact)
        {
            if (compact)
            {
                _compactOverlays.Add(charName);
            }
            else
            {
                _compactOverlays.Remove(charName);
            }

            // Update active overlay instance directly on UI thread
            foreach (var item in _overlays.Values)
            {
                if (item != null && item.CharName == charName && item.Form != null && !item.Form.IsDisposed)
                {
                    item.Form.SetCompactMode(compact);
                }
            }
        }

        /// <summary>
        /// Hidden names are stored as exceptions, so passing true removes the name and restores the
        /// default. Live overlays for that character update at once.
        /// </summary>
        public void SetOverlayShowCharName(string charName, bool showCharName)
        {
            if (!showCharName)
            {
                _hiddenCharNameOverlays.Add(charName);
            }
            else
            {
                _hiddenCharNameOverlays.Remove(charName);
            }

            foreach (var item in _overlays.Values)
            {
                if (item != null && item.CharName == charName && item.Form != null && !item.Form.IsDisposed)
                {
                    item.Form.SetShowCharName(showCharName);
                }
            }
        }

        /// <summary>
        /// Uses the same exception scheme as the name line: false records the character, true
        /// removes it. The timer reads each form's own AutoHideOnHover flag, so the push to live
        /// forms takes effect on the next tick.
        /// </summary>
        public void SetOverlayAutoHideOnHover(string charName, bool autoHide)
        {
            if (!autoHide)
            {
                _disabledHoverHideOverlays.Add(charName);
            }
            else
            {
                _disabledHoverHideOverlays.Remove(charName);
            }

            foreach (var item in _overlays.Values)
            {
                if (item != null && item.CharName == charName && item.Form != null && !item.Form.IsDisposed)
                {
                    item.Form.SetAutoHideOnHover(autoHide);
                }
            }
        }

        /// <summary>
        /// Hides all overlays until each character's overlay is enabled again, marshalling to the
        /// UI thread when needed.
        /// </summary>
        public void HideAll()
        {
            if (_mainForm.InvokeRequired)
            {
                _mainForm.Invoke(new Action(HideAll));
                return;
            }

            // Clearing the enabled set is what keeps the overlays hidden; without it the next
            // timer tick would show them again.
            _enabledOverlays.Clear();
            foreach (var item in _overlays.Values)
            {
                if (item?.Form != null && !item.Form.IsDisposed)
                {
                    item.Form.Hide();
                }
            }
        }

        /// <summary>
        /// Updates passive next event info on all overlays.
        /// </summary>
        public void UpdateNextEvent(string nextEvent)
        {
            if (_overlays == null) return;

            // Marshals to the UI thread with a blocking Invoke, then sets the text on every
            // overlay, whether or not its character is enabled.
            if (_mainForm.InvokeRequired)
            {
                _mainForm.Invoke(new Action(() => UpdateNextEvent(nextEvent)));
                return;
            }

            foreach (var item in _overlays.Values)
            {
                if (item?.Form != null && !item.Form.IsDisposed)
                {
                    item.Form.SetNextEventText(nextEvent);
                }
            }
        }

        /// <summary>
        /// Updates overlay instances based on current running processes.
        /// </summary>
        public void UpdateOverlays(List<GameAnalyticsData> clients, string nextEvent)
        {
            // A null list leaves all overlays untouched, while an empty list removes them all.
            if (clients == null) return;

            if (_mainForm.InvokeRequired)
            {
                _mainForm.Invoke(new Action(() => UpdateOverlays(clients, nextEvent)));
                return;
            }

            var activePids = new HashSet<int>();

            foreach (var client in clients)
            {
                // Clients without a process id or window handle are skipped and left out of
                // activePids, so any overlay they already had is closed below.
                if (client.Pid <= 0 || client.HWnd == 0) continue;

                IntPtr hwnd = new IntPtr(client.HWnd);
                activePids.Add(client.Pid);

                // Clients with no character name share every setting stored under "Unknown".
                string charName = client.Character ?? "Unknown";

                if (!_overlays.ContainsKey(client.Pid))
                {
                    // Create new overlay form
                    var overlay = new GameOverlayForm();

                    // Make the game window the overlay's owner window
                    try
                    {
                        // Reading overlay.Handle creates the native window. An owned window stays
                        // above its owner and is hidden when the owner is minimized. The owner is
                        // set only at creation, so a later handle change updates item.HWnd for
                        // placement but not the owner.
                        SetWindowLong(overlay.Handle, GWLP_HWNDPARENT, hwnd);
                    }
                    catch
                    {
                        // Ignore setting parent if fails, cross-thread or other issues
                    }

                    _overlays[client.Pid] = new OverlayItem
                    {
                        Form = overlay,
                        HWnd = hwnd,
                        CharName = charName
                    };
                }

                // If the list holds the same process id twice, the later entry wins for handle,
                // name and text.
                var item = _overlays[client.Pid];
                item.HWnd = hwnd;
                item.CharName = charName;

                // Apply current compact style
                item.Form.SetCompactMode(_compactOverlays.Contains(charName));
                // The name line and hover hiding stay on unless the character is in an exception
                // set, so an overlay created in this call starts with every stored setting.
                item.Form.SetShowCharName(!_hiddenCharNameOverlays.Contains(charName));
                item.Form.SetAutoHideOnHover(!_disabledHoverHideOverlays.Contains(charName));

                // Extract game level stats from the client's window title
                string winTitle = client.WindowTitle ?? "";
                string extraStats = "";

                // Normal Level
                var lvMatch = System.Text.RegularExpressions.Regex.Match(winTitle, @"(?<!Master )Level:\s*\[?(?<v>\d+)\]?");
                // Each regex takes the first match, and the normal level skips "Master Level:", so a
                // title such as "Level: [400] Master Level: [20] Resets: 3" gives
                // "Lv: 400 | mL: 20 | Rs: 3".
                if (lvMatch.Success) extraStats += $"Lv: {lvMatch.Groups["v"].Value}";

                // Master Level
                var mlvMatch = System.Text.RegularExpressions.Regex.Match(winTitle, @"Master Level:\s*\[?(?<v>\d+)\]?");
                // Each part gets the " | " separator only when something comes before it, so a
                // title holding just "Master Level: 20" yields "mL: 20".
                if (mlvMatch.Success) extraStats += string.IsNullOrEmpty(extraStats) ? $"mL: {mlvMatch.Groups["v"].Value}" : $" | mL: {mlvMatch.Groups["v"].Value}";

                // Resets
                var rsMatch = System.Text.RegularExpressions.Regex.Match(winTitle, @"Resets:\s*\[?(?<v>\d+)\]?");
                if (rsMatch.Success) extraStats += string.IsNullOrEmpty(extraStats) ? $"Rs: {rsMatch.Groups["v"].Value}" : $" | Rs: {rsMatch.Groups["v"].Value}";

                // Update label data
                item.Form.UpdateInfo(
                    charName,
                    extraStats,
                    client.Cpu,
                    client.RamMb,
                    nextEvent
                );
            }

            // Remove overlays for closed game processes
            var keysToRemove = new List<int>();
            // Keys are collected first because removing from a Dictionary while enumerating it
            // throws.
            foreach (var kvp in _overlays)
            {
                if (!activePids.Contains(kvp.Key))
                {
                    keysToRemove.Add(kvp.Key);
                }
            }

            foreach (var key in keysToRemove)
            {
                var item = _overlays[key];
                if (item?.Form != null && !item.Form.IsDisposed)
                {
                    // The entry is dropped from the dictionary even when its form was already
                    // disposed.
                    item.Form.Close();
                    item.Form.Dispose();
                }
                _overlays.Remove(key);
            }
        }

        private void OnSyncTimerTick(object sender, EventArgs e)
        {
            if (_overlays == null || _overlays.Count == 0) return;

            // Looks up the foreground window and its owning process id once per tick, then
            // compares them with each overlay's key and handle.
            IntPtr activeHwnd = GetForegroundWindow();
            uint activePid = 0;
            if (activeHwnd != IntPtr.Zero)
            {
                GetWindowThreadProcessId(activeHwnd, out activePid);
            }

            foreach (var kvp in _overlays)
            {
                var item = kvp.Value;
                if (item?.Form == null || item.Form.IsDisposed) continue;

                IntPtr gameHwnd = item.HWnd;
                string charName = item.CharName ?? "Unknown";

                // Position sync
                bool visible = gameHwnd != IntPtr.Zero && IsWindowVisible(gameHwnd) && !IsIconic(gameHwnd);
                // A minimized, hidden or missing game window, or a character that isn't enabled,
                // hides the overlay without moving it.
                bool isEnabled = _enabledOverlays.Contains(charName);

                if (!visible || !isEnabled)
                {
                    if (item.Form.Visible)
                    {
                        item.Form.Hide();
                    }
                    continue;
                }

                // If the game rectangle can't be read, the overlay keeps its last position and
                // visibility for this tick.
                if (GetWindowRect(gameHwnd, out RECT gameRect))
                {
                    int ovWidth = item.Form.Width;
                    int ovHeight = item.Form.Height;

                    // Compact layout applies if either the set or the form's own flag says
                    // compact.
                    bool isCompact = _compactOverlays.Contains(charName) || (item.Form != null && item.Form.IsCompact);

                    // Compact overlays sit near the game window's top-left corner, the full style
                    // near its top-right. For a game window with Left 100, Top 50, Right 1124 and
                    // a 200 px wide overlay, full style gives (844, 97) and compact gives (113,
                    // 110).
                    int ovLeft = isCompact ? gameRect.Left + 13 : gameRect.Right - ovWidth - 80;
                    int ovTop = isCompact ? gameRect.Top + 60 : gameRect.Top + 47;

                    bool autoHideOnHover = item.Form != null && item.Form.AutoHideOnHover;
                    // The hover test uses the target rectangle rather than the form's current
                    // bounds, so it matches where the overlay is about to be.
                    var ovRect = new Rectangle(ovLeft, ovTop, ovWidth, ovHeight);
                    var mousePos = Cursor.Position;

                    // While the cursor stays over that spot the overlay is hidden on every tick.
                    // Once the cursor leaves, the next tick shows it again.
                    if (autoHideOnHover && ovRect.Contains(mousePos))
                    {
                        // Hide immediately when mouse hovers over the overlay
                        if (item.Form.Visible)
                        {
                            item.Form.Hide();
                        }
                        continue;
                    }

                    // Sync Z-Order: Move overlay right above its game window when foreground, otherwise no topmost
                    bool isFg = activeHwnd != IntPtr.Zero && (kvp.Key == (int)activePid || activeHwnd == gameHwnd);
                    IntPtr zOrder = isFg ? HWND_TOPMOST : HWND_NOTOPMOST;

                    SetWindowPos(
                        item.Form.Handle,
                        zOrder,
                        ovLeft, ovTop,
                        ovWidth, ovHeight,
                        SWP_NOACTIVATE | SWP_SHOWWINDOW | SWP_NOSIZE
                    );

                    // Show is called only when the form reports itself hidden, so an overlay
                    // already on screen isn't shown again on every tick.
                    if (!item.Form.Visible)
                    {
                        item.Form.Show();
                    }
                }
            }
        }

        public void Dispose()
        {
            // Stopping the timer first ends position syncing before the forms are torn down; the
            // form work is then marshalled to the UI thread.
            _syncTimer?.Stop();
            _syncTimer?.Dispose();

            if (_mainForm.InvokeRequired)
            {
                _mainForm.Invoke(new Action(Dispose));
                return;
            }

            foreach (var item in _overlays.Values)
            {
                if (item?.Form != null && !item.Form.IsDisposed)
                {
                    item.Form.Close();
                    item.Form.Dispose();
                }
            }
            _overlays.Clear();
        }
    }
}
