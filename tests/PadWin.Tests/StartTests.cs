using System.Diagnostics;
using System.Globalization;
using Microsoft.Win32;
using System.Windows.Forms;

namespace PadWin.Tests;

public class StartTests : TempData
{
    /// <summary>Starts PadWin.exe as a user would, with this test's data folders, until it is running.</summary>
    string Start(params string[] args)
    {
        var info = new ProcessStartInfo("mono", $"\"{Path.Combine(AppContext.BaseDirectory, "PadWin.exe")}\" {string.Join(" ", args)}") { UseShellExecute = false };
        info.EnvironmentVariables["HOME"] = Root;
        var log = Path.Combine(Config, "padwin.log");
        using var p = Process.Start(info)!;
        for (int i = 0; i < 300 && !p.HasExited; i++)
        {
            Thread.Sleep(100);
            try { if (File.ReadAllText(log).Contains("[start] running")) break; } catch (IOException) { }
        }
        try { p.Kill(); } catch { }
        p.WaitForExit();
        return File.ReadAllText(log);
    }

    [Fact]
    public void StartKeepsThePreviousTraceTakesTheLanguageAndOpensSetupOnFirstRun()
    {
        Directory.CreateDirectory(Config);
        File.WriteAllText(Path.Combine(Config, "skip-apple-prereq.txt"), "1");
        Assert.Contains("language fr", Start("--lang=fr"));
        Assert.True(File.Exists(Path.Combine(Config, "setup-shown.txt")));
        Assert.DoesNotContain("language fr", Start());
        Assert.Contains("language fr", File.ReadAllText(Path.Combine(Config, "padwin.old.log")));
    }

    [Fact]
    public void TrayMenuOpensTheWindowsOffersTheAppleItemAndChoosesTheNextStartsLanguage()
    {
        // Quit is left to a real start: on Mono, Application.Exit's quit message goes to the
        // thread that first used WinForms, which in a test run may be another test's.
        var server = new ServerController(Path.Combine(Config, "settings.txt"));
        using var store = new ProfileStore(null);
        using var tray = Program.Tray(server, store);
        var items = tray.ContextMenuStrip.Items.Cast<ToolStripItem>().ToDictionary(i => i.Text);
        items[Strings.Tray_Settings].PerformClick();
        items[Strings.Tray_Setup].PerformClick();
        items[Strings.Tray_Profiles].PerformClick();
        var opened = Application.OpenForms.Cast<Form>().ToList();
        opened.ForEach(f => f.Close());

        Assert.Equal(["SettingsForm", "SetupForm", "ProfilesForm"], opened.Select(f => f.GetType().Name));

        // The Apple item is there only while the device service is missing, looked at on each opening.
        const string service = @"SYSTEM\CurrentControlSet\Services\Apple Mobile Device Service";
        bool Offered() { tray.ContextMenuStrip.Show(); tray.ContextMenuStrip.Close(); return items[ApplePrereq.TrayItem].Available; }
        Assert.True(Offered());
        Registry.LocalMachine.CreateSubKey(service)!.Close();
        try { Assert.False(Offered()); }
        finally { Registry.LocalMachine.DeleteSubKey(service); }

        // A language item records the choice for the next start and says so; the Windows item
        // follows Windows again.
        Directory.CreateDirectory(Config);
        File.WriteAllText(Path.Combine(Config, "skip-apple-prereq.txt"), "1");
        var said = new List<string>();
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) => Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList().ForEach(f => { said.Add(f.Text); f.Close(); });
        timer.Start();
        var languages = ((ToolStripMenuItem)items[Strings.Tray_Language]).DropDownItems.Cast<ToolStripItem>().ToList();
        languages.Single(i => i.Text == "English").PerformClick();
        Assert.Contains("language en" + Environment.NewLine, Start());
        languages[0].PerformClick();
        Assert.Contains($"language {CultureInfo.CurrentCulture.Name}" + Environment.NewLine, Start());
        Assert.Equal([Strings.Language_RestartTitle, Strings.Language_RestartTitle], said);
    }
}
