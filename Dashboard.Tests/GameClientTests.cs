/*
 * Starts two stub game clients whose window titles carry a character name and level fields, then
 * checks what the dashboard does with them: the scan and analytics, per-character overlays,
 * killing, hiding and arranging windows, and Discord presence over a fake local IPC socket. Both
 * clients are started for each test and killed in Dispose before the base class removes the
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Dashboard.Services;
using Mono.Unix;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>
/// Runs two game clients (the stubs/main stand-in) beside the dashboard.
/// </summary>
public class GameClientTests : FormTest
{
    /// <summary>
    /// Derived field initialisers run before the FormTest constructor, so both clients are up
    /// before the form exists.
    /// </summary>
    private readonly Process _alice = StartClient("Game [Alice] Level: [400] Master Level: [20] Resets: 3", 100, 100);
    private readonly Process _bob = StartClient("Game [Bob] Level: [350]", 800, 200);

    private static Process StartClient(string title, int x, int y)
    {
        // Four levels up from the test output folder.
        var program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/main/main");
        var client = Process.Start(new ProcessStartInfo(program, $"\"{title}\" {x} {y}") { UseShellExecute = false });
        // Polls up to 100 times at 50 ms, about 5 s, until the scan lists a window for the new
        // pid; the process is returned even if none appears.
        for (int i = 0; i < 100 && Window(client) == IntPtr.Zero; i++) Thread.Sleep(50);
        return client;
    }

    /// <summary>
    /// Handle from a fresh scan, or IntPtr.Zero when the scan has no entry for the process.
    /// </summary>
    private static IntPtr Window(Process client) =>
        GameProcessHelper.GetGameProcessInfos(false).FirstOrDefault(info => info.Pid == client.Id)?.HWnd ?? IntPtr.Zero;

    public override void Dispose()
    {
        // Only live clients are killed; one a test killed has already exited.
        foreach (var client in new[] { _alice, _bob })
            if (!client.HasExited) client.Kill();
        base.Dispose();
    }

    [Fact]
    public void ScanAndAnalyticsReportEachClientWithItsCharacter()
    {
        Start();
        Bridge.exeFunctionAwesomium(6);
        var characters = JsonConvert.DeserializeObject<List<CachedCharacterRecord>>((string)Bridge.exeFunctionAwesomium(29));
        // The scan is expected to list clients in start order, so index 1 is the second client.
        Assert.Equal(new[] { _alice.Id, _bob.Id }, characters.Select(c => c.Pid));
        Assert.Equal(Window(_bob).ToInt64(), characters[1].HWnd);
        Assert.Equal("Game [Bob] Level: [350]", characters[1].WindowTitle);
        Assert.Contains("message {\"type\":\"characters\",\"data\":[{\"Pid\":" + _alice.Id, Page.ToString());

        Assert.True(WaitFor(() => Page.ToString().Contains("\"type\":\"analytics\""), 3000));
        // Console lines read "message {json}"; the first analytics line is cut after that prefix
        // and parsed.
        var analytics = JObject.Parse(Page.ToString().Split('\n').First(line => line.Contains("\"type\":\"analytics\"")).Substring("message ".Length));
        var clients = analytics["data"]["Clients"].ToObject<List<GameAnalyticsData>>();
        Assert.Equal(new[] { "Alice", "Bob" }, clients.Select(c => c.Character));
        // Both clients started moments ago, so each uptime is expected under one minute in
        // hh:mm:ss form.
        Assert.All(clients, c => Assert.True(c.RamMb > 0 && c.Uptime.StartsWith("00:00:")));
    }

    [Fact]
    public void OverlayShowsOnAnEnabledClientUntilItsCharacterIsKilled()
    {
        Start();
        Bridge.exeFunctionAwesomium(21, "Alice", true);
        Assert.True(WaitFor(() => Open<GameOverlayForm>().Length == 1, 3000));
        var overlay = Open<GameOverlayForm>()[0];
        // Expected label built from the first client's title: name, then level, master level and
        // resets.
        Assert.Equal("Alice - Lv: 400 | mL: 20 | Rs: 3", overlay.Controls[0].Text);

        // A name that does not match the pid's title makes KillGameProcess return without killing.
        Bridge.exeFunctionAwesomium(9, "Bob", _alice.Id.ToString());
        Assert.False(_alice.HasExited);
        Bridge.exeFunctionAwesomium(9, "Alice", _alice.Id.ToString());
        Assert.True(_alice.HasExited);
        // Killing rescans, so the list drops the pid at once; the overlay goes only on a later
        // sync, hence the longer wait.
        Assert.DoesNotContain(_alice.Id.ToString(), (string)Bridge.exeFunctionAwesomium(29));
        Assert.True(WaitFor(() => overlay.IsDisposed, 6000));
        Assert.False(_bob.HasExited);
    }

    [Fact]
    public void HiddenOverlaysStayHiddenAfterTheNextSync()
    {
        Start();
        // A separate manager fed by hand, so the analytics timer's updates of the form's own
        // manager do not touch it.
        using var overlays = new OverlayManager(Form);
        overlays.SetOverlayState("Alice", true);
        overlays.UpdateOverlays(new List<GameAnalyticsData> { new GameAnalyticsData { Pid = _alice.Id, HWnd = Window(_alice).ToInt64(), Character = "Alice" } }, "");
        Assert.True(WaitFor(() => Open<GameOverlayForm>().Length == 1, 3000));

        overlays.HideAll();
        Pump(300);
        // The overlays stay open but none may be visible.
        Assert.DoesNotContain(Open<GameOverlayForm>(), overlay => overlay.Visible);
    }

    [Fact]
    public void HideShowAndArrangeMoveTheClientWindows()
    {
        Start();
        IntPtr alice = Window(_alice), bob = Window(_bob);
        // Empty name, pid and handle find no window, so nothing is hidden.
        Bridge.exeFunctionAwesomium(7, "", "", "");
        Assert.True(OverlayManager.IsWindowVisible(alice) && OverlayManager.IsWindowVisible(bob));
        Bridge.exeFunctionAwesomium(7, "Alice", _alice.Id.ToString(), "");
        Assert.False(OverlayManager.IsWindowVisible(alice));
        // Found by character name alone, as pid and handle are empty.
        Bridge.exeFunctionAwesomium(8, "Alice", "", "");
        Assert.True(OverlayManager.IsWindowVisible(alice));

        Bridge.exeFunctionAwesomium(14, "grid");
        OverlayManager.GetWindowRect(alice, out var left);
        OverlayManager.GetWindowRect(bob, out var right);
        var area = Screen.PrimaryScreen.WorkingArea;
        // Two clients give ceil(sqrt(2)) = 2 columns and (2 + 1) / 2 = 1 row, so each tile is half
        // the working area wide and its full height.
        Assert.Equal((area.Left, area.Top, area.Width / 2, area.Height), (left.Left, left.Top, left.Right - left.Left, left.Bottom - left.Top));
        // The second tile starts where the first ends and shares its top and bottom.
        Assert.Equal((left.Right, left.Top, left.Bottom), (right.Left, right.Top, right.Bottom));
    }

    [Fact]
    public void DiscordShowsTheSelectedRunningCharacterAndKeepsItsClientOnAConfigThatDoesNotParse()
    {
        // Pointing XDG_RUNTIME_DIR at the test folder puts the discord-ipc-0 socket where the
        // Discord client looks for it.
        Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", Folder);
        using var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        listener.Bind(new UnixEndPoint(Path.Combine(Folder, "discord-ipc-0")));
        listener.Listen(1);
        var frames = new List<JObject>();
        new Thread(() => AnswerDiscord(listener, frames)) { IsBackground = true }.Start();
        Start();
        // The first analytics sample fills the form's last payload; without it presence is always
        // cleared.
        Assert.True(WaitFor(() => Page.ToString().Contains("\"type\":\"analytics\""), 3000));

        Bridge.exeFunctionAwesomium(24, "{\"enabled\":true,\"appId\":\"123456789012345678\"}");
        Bridge.exeFunctionAwesomium(23, "Alice");
        // JSON that does not parse leaves the connected client in place, so the frames after it
        // arrive on the same connection.
        Bridge.exeFunctionAwesomium(24, "not json");
        Bridge.exeFunctionAwesomium(22, "Blood Castle");
        Assert.True(WaitFor(() => Activities(frames).Any(a => (string)a?["state"] == "Next Event: Blood Castle"), 5000));
        // The first frame is the handshake carrying the app id.
        Assert.Equal("123456789012345678", (string)frames[0]["client_id"]);
        Assert.Equal("Alice", (string)Activities(frames).Last()["details"]);

        Bridge.exeFunctionAwesomium(23, "Nobody");
        // An unknown character clears presence, sent as SET_ACTIVITY with a null activity.
        Assert.True(WaitFor(() => Activities(frames).Last() == null, 5000));
    }

    private static JToken[] Activities(List<JObject> frames)
    {
        // Locks because AnswerDiscord adds frames from its own thread; a JSON null activity
        // becomes a C# null.
        lock (frames) return frames.Where(f => (string)f["cmd"] == "SET_ACTIVITY").Select(f => f["args"]["activity"]).Select(a => a.Type == JTokenType.Null ? null : a).ToArray();
    }

    /// <summary>
    /// The Discord client's side of one connection: READY for the handshake, each command answered
    /// with its cmd and nonce; every frame received is kept.
    /// </summary>
    private static void AnswerDiscord(Socket listener, List<JObject> frames)
    {
        try
        {
            using var connection = listener.Accept();
            var header = new byte[8];
            // Each frame is an 8-byte header, an int at offset 0 and the body length at offset 4
            // in machine byte order, then a UTF-8 JSON body.
            while (Receive(connection, header))
            {
                var body = new byte[BitConverter.ToInt32(header, 4)];
                Receive(connection, body);
                var frame = JObject.Parse(Encoding.UTF8.GetString(body));
                lock (frames) frames.Add(frame);
                // A first header int of 0 gets the READY dispatch; any other frame is echoed with
                // its cmd, nonce and activity as data.
                var reply = BitConverter.ToInt32(header, 0) == 0
                    ? JObject.Parse("{\"cmd\":\"DISPATCH\",\"evt\":\"READY\",\"data\":{\"v\":1,\"config\":{},\"user\":{\"id\":\"1\",\"username\":\"test\"}}}")
                    : new JObject { ["cmd"] = frame["cmd"], ["nonce"] = frame["nonce"], ["data"] = frame["args"]?["activity"] };
                var answer = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
                // Replies use the same header layout with 1 in the first field.
                connection.Send(BitConverter.GetBytes(1).Concat(BitConverter.GetBytes(answer.Length)).Concat(answer).ToArray());
            }
        }
        catch (Exception)
        {
            // The connection or the test has ended.
        }
    }

    private static bool Receive(Socket connection, byte[] buffer)
    {
        for (int read = 0, count; read < buffer.Length; read += count)
            if ((count = connection.Receive(buffer, read, buffer.Length - read, SocketFlags.None)) == 0) return false;
        return true;
    }
}
