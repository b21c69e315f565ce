using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Dashboard.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>
/// Runs two game clients (the stubs/main stand-in) beside the dashboard.
/// </summary>
public class GameClientTests : FormTest
{
    private readonly Process _alice = StartClient("Game [Alice] Level: [400] Master Level: [20] Resets: 3", 100, 100);
    private readonly Process _bob = StartClient("Game [Bob] Level: [350]", 800, 200);

    private static Process StartClient(string title, int x, int y)
    {
        var program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/main/main");
        var client = Process.Start(new ProcessStartInfo(program, $"\"{title}\" {x} {y}") { UseShellExecute = false });
        for (int i = 0; i < 100 && Window(client) == IntPtr.Zero; i++) Thread.Sleep(50);
        return client;
    }

    private static IntPtr Window(Process client) =>
        GameProcessHelper.GetGameProcessInfos(false).FirstOrDefault(info => info.Pid == client.Id)?.HWnd ?? IntPtr.Zero;

    public override void Dispose()
    {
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
        Assert.Equal(new[] { _alice.Id, _bob.Id }, characters.Select(c => c.Pid));
        Assert.Equal(Window(_bob).ToInt64(), characters[1].HWnd);
        Assert.Equal("Game [Bob] Level: [350]", characters[1].WindowTitle);
        Assert.Contains("message {\"type\":\"characters\",\"data\":[{\"Pid\":" + _alice.Id, Page.ToString());

        Assert.True(WaitFor(() => Page.ToString().Contains("\"type\":\"analytics\""), 3000));
        var analytics = JObject.Parse(Page.ToString().Split('\n').First(line => line.Contains("\"type\":\"analytics\"")).Substring("message ".Length));
        var clients = analytics["data"]["Clients"].ToObject<List<GameAnalyticsData>>();
        Assert.Equal(new[] { "Alice", "Bob" }, clients.Select(c => c.Character));
        Assert.All(clients, c => Assert.True(c.RamMb > 0 && c.Uptime.StartsWith("00:00:")));
    }

    [Fact]
    public void OverlayShowsOnAnEnabledClientUntilItsCharacterIsKilled()
    {
        Start();
        Bridge.exeFunctionAwesomium(21, "Alice", true);
        Assert.True(WaitFor(() => Open<GameOverlayForm>().Length == 1, 3000));
        var overlay = Open<GameOverlayForm>()[0];
        Assert.Equal("Alice - Lv: 400 | mL: 20 | Rs: 3", overlay.Controls[0].Text);

        Bridge.exeFunctionAwesomium(9, "Bob", _alice.Id.ToString());
        Assert.False(_alice.HasExited);
        Bridge.exeFunctionAwesomium(9, "Alice", _alice.Id.ToString());
        Assert.True(_alice.HasExited);
        Assert.DoesNotContain(_alice.Id.ToString(), (string)Bridge.exeFunctionAwesomium(29));
        Assert.True(WaitFor(() => overlay.IsDisposed, 6000));
        Assert.False(_bob.HasExited);
    }

    [Fact]
    public void HideShowAndArrangeMoveTheClientWindows()
    {
        Start();
        IntPtr alice = Window(_alice), bob = Window(_bob);
        Bridge.exeFunctionAwesomium(7, "", "", "");
        Assert.True(OverlayManager.IsWindowVisible(alice) && OverlayManager.IsWindowVisible(bob));
        Bridge.exeFunctionAwesomium(7, "Alice", _alice.Id.ToString(), "");
        Assert.False(OverlayManager.IsWindowVisible(alice));
        Bridge.exeFunctionAwesomium(8, "Alice", "", "");
        Assert.True(OverlayManager.IsWindowVisible(alice));

        Bridge.exeFunctionAwesomium(14, "grid");
        OverlayManager.GetWindowRect(alice, out var left);
        OverlayManager.GetWindowRect(bob, out var right);
        var area = Screen.PrimaryScreen.WorkingArea;
        Assert.Equal((area.Left, area.Top, area.Width / 2, area.Height), (left.Left, left.Top, left.Right - left.Left, left.Bottom - left.Top));
        Assert.Equal((left.Right, left.Top, left.Bottom), (right.Left, right.Top, right.Bottom));
    }
}
