using System.Globalization;

namespace PadWin;

static class Program
{
    /// <summary>The app's data folder, where the settings, the flags and the trace are kept.</summary>
    static string DataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PadWin");

    [STAThread]
    static int Main(string[] args)
    {
        if (args.Contains("--selftest")) return SelfTest.Run(args);

        Localization.Init(args);
        Directory.CreateDirectory(DataDir);
        var log = Path.Combine(DataDir, "padwin.log");
        LogFile.KeepPrevious(log);
        // Every part traces through Console, from several threads.
        Console.SetOut(TextWriter.Synchronized(LogFile.Create(log)));
        Console.WriteLine($"[start] PadWin {typeof(Program).Assembly.GetName().Version}, language {CultureInfo.CurrentUICulture.Name}");

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        try
        {
            Console.WriteLine("[start] input core " + ObviNixInput.EnsureAvailable());
        }
        catch (ObviNixInputUnavailableException e)
        {
            Console.WriteLine("[start] " + e.Message);
            MessageBox.Show(e.Message, "PadWin", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }

        ApplePrereq.GateOnStartup();
        NetworkWatch.Start();
        var ffmpeg = Path.Combine(AppContext.BaseDirectory, "ffmpeg.exe");
        H264Encoders.StartProbe(File.Exists(ffmpeg) ? ffmpeg : "ffmpeg");

        var server = new ServerController(Path.Combine(DataDir, "settings.txt"));
        using var store = new ProfileStore(Path.Combine(DataDir, "profiles.json"));
        using var tray = Tray(server, store);
        if (SetupForm.FirstRun) SetupForm.Open(server);
        Console.WriteLine("[start] running");
        Application.Run();
        return 0;
    }

    /// <summary>The tray icon; its menu opens the windows, and Quit ends the message loop.</summary>
    internal static NotifyIcon Tray(ServerController server, ProfileStore store)
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add(Strings.Tray_Settings, null, (_, _) => SettingsForm.Open(server));
        menu.Items.Add(Strings.Tray_Setup, null, (_, _) => SetupForm.Open(server));
        menu.Items.Add(Strings.Tray_Profiles, null, (_, _) => ProfilesForm.Open(store));
        // Offered only while the device service is missing; looked at again each time the menu opens.
        var apple = menu.Items.Add(ApplePrereq.TrayItem, null, (_, _) => ApplePrereq.OpenStore());
        menu.Opening += (_, _) => (apple.Text, apple.Available) = (ApplePrereq.TrayItem, !IosUsbBridge.IsServiceInstalled());
        // The choice takes effect on the next start; the item in force is the one this start runs in.
        var language = new ToolStripMenuItem(Strings.Tray_Language);
        void Choose(string name)
        {
            Localization.Save(name);
            MessageBox.Show(Strings.Language_RestartBody, Strings.Language_RestartTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        language.DropDownItems.Add(new ToolStripMenuItem(Strings.Tray_LanguageWindows, null, (_, _) => Choose("")) { Checked = Localization.Override is null });
        foreach (var c in Localization.Available())
            language.DropDownItems.Add(new ToolStripMenuItem(Localization.MenuName(c), null, (_, _) => Choose(c.Name)) { Checked = Localization.Override?.Name == c.Name });
        menu.Items.Add(language);
        menu.Items.Add(Strings.Tray_OpenLogFolder, null, (_, _) => SetupProbes.Open(DataDir));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(Strings.Tray_Quit, null, (_, _) => Application.Exit());
        return new NotifyIcon
        {
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath),
            Text = "PadWin",
            ContextMenuStrip = menu,
            Visible = true,
        };
    }
}
