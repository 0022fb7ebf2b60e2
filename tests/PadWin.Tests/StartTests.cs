using System.Diagnostics;
using System.Windows.Forms;

namespace PadWin.Tests;

public class StartTests : TempData
{
    /// <summary>Starts PadWin.exe as a user would, with this test's data folders, until its trace has begun.</summary>
    string Start(params string[] args)
    {
        var info = new ProcessStartInfo("mono", $"\"{Path.Combine(AppContext.BaseDirectory, "PadWin.exe")}\" {string.Join(" ", args)}") { UseShellExecute = false };
        info.EnvironmentVariables["HOME"] = Root;
        var log = Path.Combine(Config, "padwin.log");
        using var p = Process.Start(info)!;
        for (int i = 0; i < 300 && !p.HasExited; i++)
        {
            Thread.Sleep(100);
            try { if (File.ReadAllText(log).Contains("[start] PadWin")) break; } catch (IOException) { }
        }
        try { p.Kill(); } catch { }
        p.WaitForExit();
        return File.ReadAllText(log);
    }

    [Fact]
    public void StartTracesInTheDataFolderKeepingThePreviousAndTakesTheLanguage()
    {
        Assert.Contains("language fr", Start("--lang=fr"));
        Assert.DoesNotContain("language fr", Start());
        Assert.Contains("language fr", File.ReadAllText(Path.Combine(Config, "padwin.old.log")));
    }

    [Fact]
    public void TrayMenuOpensTheWindowsAndQuitEndsTheLoop()
    {
        var server = new ServerController(Path.Combine(Config, "settings.txt"));
        using var store = new ProfileStore(null);
        var opened = new List<string>();
        bool ended = false;
        var ui = new Thread(() =>
        {
            using var tray = Program.Tray(server, store);
            var items = tray.ContextMenuStrip.Items.Cast<ToolStripItem>().ToDictionary(i => i.Text);
            using var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                items[Strings.Tray_Settings].PerformClick();
                items[Strings.Tray_Setup].PerformClick();
                opened.AddRange(Application.OpenForms.Cast<Form>().Select(f => f.GetType().Name));
                items[Strings.Tray_Quit].PerformClick();
            };
            timer.Start();
            Application.Run();
            ended = Application.OpenForms.Count == 0;
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();

        Assert.True(ui.Join(30_000));
        Assert.True(ended);
        Assert.Equal(["SettingsForm", "SetupForm"], opened);
    }
}
