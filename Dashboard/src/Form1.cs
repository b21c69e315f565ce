/*
 * Hosts the dashboard page in a borderless window and acts on the game clients for it. OnLoad
 * readies WebView2, exposes DashboardJsBridge to the page, navigates, then starts analytics
 * sampling and an update check; every completed navigation posts the settings file and a fresh
 * character scan. Analytics samples, arriving off the UI thread, feed the overlays, the page and
 * Discord presence. The public methods the bridge calls find client windows by handle, pid or name
 * and hide, show, focus, arrange or kill them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Dashboard.Interop;
using Dashboard.Services;
using DiscordRPC;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Dashboard;

/// <summary>
/// The borderless main window: hosts the dashboard page, which draws its own title bar and calls
/// back through DashboardJsBridge, and watches the game clients.
/// </summary>
public class Form1 : Form
{
    private const string AppTitle = "GameHub - Dashboard";
    /// <summary>
    /// Relative to the current directory, which serves as the game folder.
    /// </summary>
    private const string IniPath = @".\Dashboard.ini";
    /// <summary>
    /// ToggleCompactMode switches between these sizes; only the width differs.
    /// </summary>
    private static readonly Size NormalSize = new Size(1280, 760);
    private static readonly Size CompactSize = new Size(420, 760);

    /// <summary>
    /// Win32 ShowWindow commands and the hit-test values DragWindow sends.
    /// </summary>
    private const int SW_HIDE = 0;
    private const int SW_SHOW = 5;
    private const int SW_RESTORE = 9;
    private const int WM_NCLBUTTONDOWN = 0xA1;
    private const int HTCAPTION = 0x2;

    [DllImport("user32.dll", EntryPoint = "ShowWindow")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll", EntryPoint = "MoveWindow")]
    private static extern bool MoveWindow(IntPtr hWnd, int X, int Y, int nWidth, int nHeight, bool bRepaint);

    [DllImport("user32.dll", EntryPoint = "ReleaseCapture")]
    private static extern bool ReleaseCapture();

    [DllImport("user32.dll", EntryPoint = "SendMessage")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

    /// <summary>
    /// The dashboard server, for the page and the update check: DASHBOARD_URL when it is set.
    /// </summary>
    public static string DashboardUrl =>
        Environment.GetEnvironmentVariable("DASHBOARD_URL") is { Length: > 0 } url ? url : "https://dashboard.zennotra.link/";

    /// <summary>
    /// The borderless form has no native title bar, so the page draws one and DragWindow moves the
    /// form for it.
    /// </summary>
    private readonly WebView2 webView = new WebView2 { Dock = DockStyle.Fill };
    private readonly OverlayManager _overlayManager;
    private readonly GameAnalyticsManager _analyticsManager;
    /// <summary>
    /// Replaced by each scan and serialised as is by GetActiveCharactersJson.
    /// </summary>
    private List<CachedCharacterRecord> _cachedCharacters = new();
    /// <summary>
    /// Latest analytics sample, null until the first; presence checks the selected character
    /// against it.
    /// </summary>
    private GameAnalyticsPayload? _lastPayload;
    /// <summary>
    /// Kept so each analytics sync passes the current event to the overlays.
    /// </summary>
    private string _nextEvent = string.Empty;
    private string _selectedDiscordCharacter = string.Empty;
    /// <summary>
    /// Null while Discord is off or unconfigured; RefreshDiscordPresence then does nothing.
    /// </summary>
    private DiscordRpcClient? _discordClient;
    private bool _notificationsEnabled = true;
    private bool _soundEnabled = true;

    public Form1()
    {
        Text = AppTitle;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        Size = NormalSize;
        Controls.Add(webView);
        // The analytics manager reports each sample as JSON to OnAnalyticsUpdate, but sampling
        // starts only in OnLoad.
        _overlayManager = new OverlayManager(this);
        _analyticsManager = new GameAnalyticsManager(OnAnalyticsUpdate);
        Load += OnLoad;
    }

    private async void OnLoad(object sender, EventArgs e)
    {
        // The host object and Navigate need CoreWebView2, which exists only after this await.
        await webView.EnsureCoreWebView2Async();
        webView.CoreWebView2.AddHostObjectToScript("dashboard", new DashboardJsBridge(this));
        // Attached before Navigate so the first completion is not missed.
        webView.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
        webView.CoreWebView2.Navigate(DashboardUrl);
        _analyticsManager.Start();
        // Not awaited; the check runs alongside the page load.
        _ = UpdateService.CheckForUpdatesAsync(this);
    }

    private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // The file's raw text is sent as the settings data; with no file no settings message is
        // sent.
        if (File.Exists(IniPath)) PostToPage("settings", File.ReadAllText(IniPath));
        ScanAndLoadGameCharacters();
    }

    private void PostToPage(string type, object data)
    {
        var json = JsonConvert.SerializeObject(new { type, data });
        // Posted through BeginInvoke because analytics callbacks run off the UI thread; the ?.
        // skips posting when the web view has no core.
        BeginInvoke(new Action(() => webView.CoreWebView2?.PostWebMessageAsJson(json)));
    }

    /// <summary>
    /// Runs on the analytics timer's thread.
    /// </summary>
    private void OnAnalyticsUpdate(string json)
    {
        var payload = JsonConvert.DeserializeObject<GameAnalyticsPayload>(json);
        // A JSON null sample is dropped, keeping the last payload.
        if (payload == null) return;
        _lastPayload = payload;
        // Passes the stored event so overlay text stays current between SetNextEvent calls.
        _overlayManager.UpdateOverlays(payload.Clients, _nextEvent);
        PostToPage("analytics", payload);
        RefreshDiscordPresence();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // The analytics manager goes first, before the overlays and Discord client its callback
        // uses.
        _analyticsManager.Dispose();
        _overlayManager.Dispose();
        _discordClient?.Dispose();
        base.OnFormClosed(e);
    }

    public void ShowBalloonTip(string title, string message)
    {
        // Toast and sound both need notifications on; sound alone can be off.
        if (!_notificationsEnabled) return;
        ToastNotificationForm.ShowToast(title, message);
        if (_soundEnabled) SystemSounds.Asterisk.Play();
    }

    public void SetNotificationsEnabled(bool enabled) => _notificationsEnabled = enabled;

    public void SetSoundEnabled(bool enabled) => _soundEnabled = enabled;

    public void ScanAndLoadGameCharacters()
    {
        // Each scan replaces the cache and posts it, so page and cache match the latest scan.
        _cachedCharacters = GameProcessHelper.GetGameProcessInfos(false)
            .Select(info => new CachedCharacterRecord
            {
                Pid = info.Pid,
                HWnd = info.HWnd.ToInt64(),
                WindowTitle = info.WindowTitle,
                ProcessName = info.ProcessName
            })
            .ToList();
        PostToPage("characters", _cachedCharacters);
    }

    public string GetActiveCharactersJson() => JsonConvert.SerializeObject(_cachedCharacters);

    /// <summary>
    /// The window by its handle when that parses to non-zero, else the client with that pid, else
    /// the client with that character name; IntPtr.Zero when none is found.
    /// </summary>
    private static IntPtr FindGameWindow(string character, string pid, string hwnd)
    {
        // A non-zero handle is used directly, with no scan.
        if (long.TryParse(hwnd, out var handle) && handle != 0) return new IntPtr(handle);
        var clients = GameProcessHelper.GetGameProcessInfos(false);
        var client = int.TryParse(pid, out var id) ? clients.FirstOrDefault(info => info.Pid == id) : null;
        // Pid match first; the name is tried when the pid does not parse or no client has it.
        client ??= clients.FirstOrDefault(info => GameProcessHelper.ExtractCharacterName(info.WindowTitle, info.Pid) == character);
        return client?.HWnd ?? IntPtr.Zero;
    }

    public void HideGameWindow(string character, string pid, string hwnd)
    {
        var window = FindGameWindow(character, pid, hwnd);
        if (window != IntPtr.Zero) ShowWindow(window, SW_HIDE);
    }

    public void ShowGameWindow(string character, string pid, string hwnd)
    {
        var window = FindGameWindow(character, pid, hwnd);
        if (window != IntPtr.Zero) ShowWindow(window, SW_SHOW);
    }

    /// <summary>
    /// Kills only a game client, and only when its title names the character (or none is given).
    /// </summary>
    public void KillGameProcess(string character, string pid)
    {
        if (!int.TryParse(pid, out var id)) return;
        var client = GameProcessHelper.GetGameProcessInfos(false).FirstOrDefault(info => info.Pid == id);
        if (client?.Process == null) return;
        // Example: pid 100 with character "X" is killed only when its title yields "X"; an empty
        // name skips this check.
        if (character.Length > 0 && GameProcessHelper.ExtractCharacterName(client.WindowTitle, id) != character) return;
        client.Process.Kill();
        // Waits up to 5 s so the rescan below no longer lists the client.
        client.Process.WaitForExit(5000);
        ScanAndLoadGameCharacters();
    }

    /// <summary>
    /// The shader layer is opengl32.dll in the game folder, the current directory; it is switched
    /// off by renaming it to opengl32.dll.off.
    /// </summary>
    public void ToggleShaderState()
    {
        var shader = Path.Combine(Directory.GetCurrentDirectory(), "opengl32.dll");
        var disabled = shader + ".off";
        // A live opengl32.dll is switched off; the .off name is restored only when no live file
        // exists.
        if (File.Exists(shader))
        {
            File.Move(shader, disabled);
            ShowBalloonTip(AppTitle, "Shaders are off. This applies after the game client restarts.");
        }
        else if (File.Exists(disabled))
        {
            File.Move(disabled, shader);
            ShowBalloonTip(AppTitle, "Shaders are on. This applies after the game client restarts.");
        }
        else
        {
            ShowBalloonTip(AppTitle, "No shader files were found in the game folder.");
        }
    }

    /// <summary>
    /// "cascade" steps the visible clients 30 px right and down, keeping their size; any other
    /// layout tiles them in a grid of ceil(sqrt(n)) columns over the working area.
    /// </summary>
    public void ArrangeGameWindows(string layout)
    {
        // No clients means nothing to arrange, and keeps the column count from being 0 below.
        var clients = GameProcessHelper.GetGameProcessInfos(true);
        if (clients.Count == 0) return;
        var area = Screen.PrimaryScreen.WorkingArea;

        if (layout == "cascade")
        {
            for (int i = 0; i < clients.Count; i++)
            {
                OverlayManager.GetWindowRect(clients[i].HWnd, out var rect);
                // Client i moves to Left + 30i, Top + 30i, so the third is 60 px right and down,
                // keeping its size.
                MoveWindow(clients[i].HWnd, area.Left + 30 * i, area.Top + 30 * i, rect.Right - rect.Left, rect.Bottom - rect.Top, true);
            }
            return;
        }

        // Example with 5 clients: 3 columns, (5 + 2) / 3 = 2 rows, tiles a third wide and half
        // high; client 4 lands in column 1, row 1.
        int columns = (int)Math.Ceiling(Math.Sqrt(clients.Count));
        int rows = (clients.Count + columns - 1) / columns;
        int width = area.Width / columns, height = area.Height / rows;
        for (int i = 0; i < clients.Count; i++)
        {
            // Integer division leaves the leftover pixels at the right and bottom edges.
            MoveWindow(clients[i].HWnd, area.Left + i % columns * width, area.Top + i / columns * height, width, height, true);
        }
    }

    /// <summary>
    /// The fourth argument is ignored.
    /// </summary>
    public void SelectCharacter(string character, string pid, string hwnd, string _)
    {
        var window = FindGameWindow(character, pid, hwnd);
        if (window == IntPtr.Zero) return;
        // A minimised window is restored before it is brought to the foreground.
        if (OverlayManager.IsIconic(window)) ShowWindow(window, SW_RESTORE);
        SetForegroundWindow(window);
    }

    public void ToggleCompactMode(bool compact) => Size = compact ? CompactSize : NormalSize;

    public void DragWindow()
    {
        ReleaseCapture();
        // Releasing capture and sending a left-button-down on the caption starts Windows' own
        // title-bar drag for this borderless form.
        SendMessage(Handle, WM_NCLBUTTONDOWN, HTCAPTION, 0);
    }

    public void SetTopMost(bool topMost) => TopMost = topMost;

    public void ToggleOverlayForCharacter(string character, bool enabled) => _overlayManager.SetOverlayState(character, enabled);

    public void SetOverlayStyleForCharacter(string character, bool compact) => _overlayManager.SetOverlayStyle(character, compact);

    public void SetOverlayShowCharNameForCharacter(string character, bool show) => _overlayManager.SetOverlayShowCharName(character, show);

    public void SetOverlayAutoHideOnHoverForCharacter(string character, bool autoHide) => _overlayManager.SetOverlayAutoHideOnHover(character, autoHide);

    public void SetNextEvent(string nextEvent)
    {
        // Stored for later syncs, pushed to the overlays now, and shown in presence at once.
        _nextEvent = nextEvent;
        _overlayManager.UpdateNextEvent(nextEvent);
        RefreshDiscordPresence();
    }

    public void SetSelectedDiscordCharacter(string character)
    {
        _selectedDiscordCharacter = character;
        RefreshDiscordPresence();
    }

    /// <summary>
    /// {"enabled":bool,"appId":"…"}: enabled with an appId connects a new client, anything else
    /// closes it; JSON that does not parse changes nothing.
    /// </summary>
    public void UpdateDiscordConfig(string json)
    {
        JObject config;
        try
        {
            config = JObject.Parse(json);
        }
        catch (JsonException)
        {
            return;
        }

        // Any valid JSON drops the current client first, so an enabled config reconnects and a
        // disabled one leaves none.
        _discordClient?.Dispose();
        _discordClient = null;
        var appId = (string?)config["appId"];
        // A missing or false "enabled", or an empty appId, leaves Discord off.
        if ((bool?)config["enabled"] == true && !string.IsNullOrEmpty(appId))
        {
            var client = new DiscordRpcClient(appId);
            client.Initialize();
            _discordClient = client;
        }
    }

    /// <summary>
    /// Shows the selected character with the next event while its client runs, else clears it.
    /// </summary>
    private void RefreshDiscordPresence()
    {
        // A local copy keeps the check and the calls below on one client even if
        // UpdateDiscordConfig replaces the field meanwhile.
        var client = _discordClient;
        if (client == null) return;
        // Presence needs a last sample listing the selected character; before the first sample or
        // once that client is gone, it is cleared.
        if (_lastPayload?.Clients?.Any(c => c.Character == _selectedDiscordCharacter) == true)
        {
            // State reads "Next Event: " plus the event, or is empty when none is set.
            client.SetPresence(new RichPresence
            {
                Details = _selectedDiscordCharacter,
                State = string.IsNullOrEmpty(_nextEvent) ? string.Empty : "Next Event: " + _nextEvent
            });
        }
        else
        {
            client.ClearPresence();
        }
    }

    /// <summary>
    /// The donation page in a TopMost window over the character's game window, or centred; only a
    /// signed DonateConfig.dll hands out the link.
    /// </summary>
    public async void ShowDonateOverlay(string character)
    {
        var url = DonateConfig.DonateConfig.GetDonateUrl();
        // No link, no window.
        if (string.IsNullOrEmpty(url)) return;

        var page = new WebView2 { Dock = DockStyle.Fill };
        var overlay = new Form { Text = AppTitle, TopMost = true, StartPosition = FormStartPosition.CenterScreen, Size = new Size(900, 640) };
        overlay.Controls.Add(page);
        // Looked up by character name only; a found game window's rectangle becomes the overlay's
        // bounds, else it stays centred at 900×640.
        var window = FindGameWindow(character, string.Empty, string.Empty);
        if (window != IntPtr.Zero && OverlayManager.GetWindowRect(window, out var rect))
        {
            overlay.StartPosition = FormStartPosition.Manual;
            overlay.Bounds = Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);
        }
        overlay.Show();
        // The window is already showing; navigation waits until its web view core is ready.
        await page.EnsureCoreWebView2Async();
        page.CoreWebView2.Navigate(url);
    }
}
