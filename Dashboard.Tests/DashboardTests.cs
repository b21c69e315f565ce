/*
 * Drives a shown Form1 through its JavaScript bridge and checks the visible results: console lines
 * for posted messages, the settings file, toasts, the shader file's name, and the window's size,
 * TopMost state and closing. Each test runs in its own empty current folder.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Dashboard.Services;
using Xunit;

public class DashboardTests : FormTest
{
    [Fact]
    public void StartOpensThePageAndPostsSettingsAndCharacters()
    {
        // Written before Start, so the navigation handler posts this text unchanged as the
        // settings.
        File.WriteAllText("Dashboard.ini", "0,1,");
        Start();

        var page = Page.ToString();
        Assert.Contains("navigate http://127.0.0.1:9/", page);
        Assert.Contains("message {\"type\":\"settings\",\"data\":\"0,1,\"}", page);
        Assert.Contains("message {\"type\":\"characters\",\"data\":[", page);
    }

    [Fact]
    public void SaveSettingMakesTheDefaultsThenChangesOneValue()
    {
        Start();
        Assert.Equal(true, Bridge.exeFunctionAwesomium(3, "2", "0"));
        // With no settings file, the first call is expected to write the defaults with field 2 set
        // to 0; the second changes field 0 alone.
        Assert.StartsWith("1,1,0,1,", File.ReadAllText("Dashboard.ini"));

        Bridge.exeFunctionAwesomium(3, "0", "0");
        Assert.StartsWith("0,1,0,1,", File.ReadAllText("Dashboard.ini"));
    }

    [Fact]
    public void ToastIsShownOnlyWhileNotificationsAreOn()
    {
        Start();
        Bridge.exeFunctionAwesomium(5, "Event", "Starts in 5 minutes");
        Assert.Single(Open<ToastNotificationForm>());
        Open<ToastNotificationForm>()[0].Close();

        // With notifications off, ShowBalloonTip returns before creating a toast.
        Bridge.exeFunctionAwesomium(19, false);
        Bridge.exeFunctionAwesomium(5, "Event", "Starts in 5 minutes");
        Assert.Empty(Open<ToastNotificationForm>());
    }

    [Fact]
    public void ShaderToggleRenamesTheLayerBothWaysAndSaysWhenThereIsNone()
    {
        Start();
        Bridge.exeFunctionAwesomium(11);
        // Neither opengl32.dll nor its .off name exists, so only the no-files toast appears.
        Assert.Empty(Directory.GetFiles(Folder, "opengl32.dll*"));
        Assert.Single(Open<ToastNotificationForm>());

        File.WriteAllText("opengl32.dll", "shader");
        Bridge.exeFunctionAwesomium(11);
        Assert.Equal(new[] { "opengl32.dll.off" }, Directory.GetFiles(Folder, "opengl32.dll*").Select(Path.GetFileName));

        // Each call renames whichever name exists, so a second call restores the original.
        Bridge.exeFunctionAwesomium(11);
        Assert.Equal(new[] { "opengl32.dll" }, Directory.GetFiles(Folder, "opengl32.dll*").Select(Path.GetFileName));
    }

    [Fact]
    public void WindowCommandsSetTopMostCompactModeAndClose()
    {
        Start();
        int normalWidth = Form.Width;
        Bridge.exeFunctionAwesomium(18, true);
        Bridge.exeFunctionAwesomium(16, "1");
        Assert.True(Form.TopMost);
        Assert.True(Form.Width < normalWidth);

        // Turning compact mode off restores the normal width exactly.
        Bridge.exeFunctionAwesomium(16, false);
        Assert.Equal(normalWidth, Form.Width);

        Bridge.exeFunctionAwesomium(1993);
        Assert.True(Form.IsDisposed);
    }

    [Fact]
    public void OpenCommandsStartNoLocalProgram()
    {
        Start();
        var program = Path.Combine(Folder, "open.sh");
        File.WriteAllText(program, "#!/bin/sh\ntouch opened\n");
        new Mono.Unix.UnixFileInfo(program).FileAccessPermissions = Mono.Unix.FileAccessPermissions.UserReadWriteExecute;

        Bridge.exeFunctionAwesomium(4, program);
        // Gives a started program time to create its marker file here.
        Pump(500);
        Assert.False(File.Exists("opened"));
    }

    [Fact]
    public void DonateOverlayStaysClosedForTheUnsignedLibrary()
    {
        Start();
        Assert.Equal("", DonateConfig.DonateConfig.GetDonateUrl());

        Bridge.exeFunctionAwesomium(28, "Alice");
        Pump(100);
        // Without a link ShowDonateOverlay returns before creating a window, so the main form is
        // the only open one.
        Assert.Equal(new Form[] { Form }, Application.OpenForms.Cast<Form>());
    }
}
