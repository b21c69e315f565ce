/*
 * Runs Form1's update check against a one-shot local HTTP server and against a closed port. A 50
 * ms WinForms timer closes every modal form with No and records its caption, so no dialog blocks a
 * test and the captions show which appeared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using Dashboard.Services;
using Xunit;

/// <summary>
/// Answers No to every dialog the update check shows, keeping their captions.
/// </summary>
public class UpdateServiceTests : FormTest
{
    private readonly List<string> _dialogs = new List<string>();
    private readonly Timer _answerNo = new Timer { Interval = 50 };

    public UpdateServiceTests()
    {
        _answerNo.Tick += (sender, e) =>
        {
            // Setting DialogResult on a modal form closes it and hands that result to its caller.
            foreach (var dialog in Application.OpenForms.Cast<Form>().Where(form => form.Modal).ToList())
            {
                _dialogs.Add(dialog.Text);
                dialog.DialogResult = DialogResult.No;
            }
        };
        _answerNo.Start();
    }

    public override void Dispose()
    {
        _answerNo.Dispose();
        base.Dispose();
    }

    [Fact]
    public void CheckAtStartAsksWithTheVersionAndOffersTheUpdateItReads()
    {
        // Binding port 0 yields a free port, released so HttpListener can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        string query = null;
        // Only the first request is answered.
        server.GetContextAsync().ContinueWith(request =>
        {
            var context = request.Result;
            query = context.Request.Url.PathAndQuery;
            var answer = Encoding.UTF8.GetBytes("{\"hasUpdate\":true,\"latestVersion\":\"2.1.0\",\"downloadUrl\":\"http://127.0.0.1:" + port + "/patch.zip\",\"changelog\":\"New events\"}");
            context.Response.OutputStream.Write(answer, 0, answer.Length);
            context.Response.Close();
        });
        // DashboardUrl reads this variable on each access, so the check started by Start uses this
        // server instead of the closed port.
        Environment.SetEnvironmentVariable("DASHBOARD_URL", $"http://127.0.0.1:{port}/");

        Start();
        Assert.True(WaitFor(() => _dialogs.Count > 0, 5000));
        Assert.Equal("/api_check_update.php?v=2.0.0", query);
        Assert.Equal(new[] { "Dashboard Update" }, _dialogs);
        // No second request within 300 ms: the check runs once per start.
        Assert.False(server.GetContextAsync().Wait(300));
    }

    [Fact]
    public void AutomaticCheckShowsNothingWhenTheServerIsUnreachable()
    {
        Start();
        // Uses the closed port set by the base constructor, so the request fails and no dialog may
        // appear.
        var check = UpdateService.CheckForUpdatesAsync(Form);
        Assert.True(WaitFor(() => check.IsCompleted, 5000));
        Pump(100);
        Assert.Empty(_dialogs);
    }
}
