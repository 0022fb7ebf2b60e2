/*
 * Checks PadWin's adb handling with fixed inputs and throwaway temp folders. It covers parsing the
 * device list, the order in which adb.exe copies are looked for and which of them count as
 * PadWin's own, the environment given to the adb server, USB device recognition, and the download
 * that is verified before it is unpacked into place. Zip builds archives in memory, OldTree makes
 * a fresh destination holding a stale file, and Server stands in for the network so FetchAsync
 * meets each failure without real traffic. SingleFlight is checked for sharing one running job
 * between callers.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;

namespace PadWin.Tests;

public class AdbTests
{
    [Fact]
    public void ParseReadsDeviceRowsAndSkipsTheRest()
    {
        // Daemon banner lines, the header, a row with only a serial and the blank line at the end
        // must all drop out; rows may be separated by spaces or a tab.
        const string output = "* daemon not running; starting now at tcp:15037\r\n* daemon started successfully\r\n" +
            "List of devices attached\r\nR58M123 device usb:1-1 product:gts7 model:SM_T870 device:gts7\r\n" +
            "emulator-5554\tunauthorized\r\nmodel:odd offline transport_id:3\r\nlonely\r\n\r\n";
        var rows = AdbDevice.Parse(output).Select(d => $"{d.Serial}|{d.State}|{d.Model}|{d.DisplayName}");
        // DisplayName takes the model with underscores turned into spaces (SM_T870 gives SM T870)
        // and otherwise falls back to the serial; a first token that looks like key:value is still
        // read as the serial.
        Assert.Equal(["R58M123|device|SM_T870|SM T870", "emulator-5554|unauthorized||emulator-5554", "model:odd|offline||model:odd"], rows);
    }

    /// <summary>
    /// Both sit under the temp folder, so the relative paths in the IsOwn cases below resolve into
    /// them.
    /// </summary>
    static readonly string App = Path.Combine(Path.GetTempPath(), "app"), Local = Path.Combine(Path.GetTempPath(), "local");

    [Fact]
    public void CandidatesGoOursThenSdkThenPathWithoutRepeats()
    {
        // The PATH value mixes a quoted, padded entry, empty entries, and App's adb folder in
        // upper case, which must not repeat App's own candidate.
        var path = $" \"{Path.Combine(Path.GetTempPath(), "bin")}\" ;;{App.ToUpperInvariant()}{Path.DirectorySeparatorChar}ADB";
        // Expected order: the app's adb folder, the app folder, the downloaded copy, the Android
        // SDK, then the PATH entries.
        Assert.Equal(
        [
            Path.Combine(App, "adb", "adb.exe"), Path.Combine(App, "adb.exe"),
            Path.Combine(Local, "PadWin", "adb", "adb.exe"), Path.Combine(Local, "Android", "Sdk", "platform-tools", "adb.exe"),
            Path.Combine(Path.GetTempPath(), "bin", "adb.exe"),
        ], AdbLocator.Candidates(App, Local, path));
    }

    /// <summary>
    /// A blank local folder and a null PATH leave only the two app-folder candidates.
    /// </summary>
    [Fact]
    public void CandidatesWithoutLocalAppDataOrPathKeepTheAppDirectory() =>
        Assert.Equal([Path.Combine(App, "adb", "adb.exe"), Path.Combine(App, "adb.exe")], AdbLocator.Candidates(App, " ", null!));

    [Theory]
    [InlineData("local/PadWin/adb/adb.exe", "local", true)]
    [InlineData("app/x/../adb/adb.exe", "local", true)]
    [InlineData("local/Android/Sdk/platform-tools/adb.exe", "local", false)]
    [InlineData("local/PadWin/adb/adb.exe", "", false)]
    public void IsOwnCountsOnlyShippedAndDownloadedCopies(string adb, string local, bool own)
    {
        // app/x/../adb normalises to App/adb, so it counts as shipped; the SDK copy does not
        // count, and neither does a downloaded copy when no local folder is known.
        var root = Path.GetTempPath();
        Assert.Equal(own, AdbLocator.IsOwn(Path.Combine(root, adb), App, local.Length > 0 ? Path.Combine(root, local) : ""));
    }

    [Theory]
    [InlineData(true, 2)]
    [InlineData(false, 0)]
    public void OnlyOwnServerGetsThePinnedPortAndNoMdns(bool own, int count)
    {
        // Only PadWin's own server gets variables, mDNS off and the fixed port; an adb from
        // elsewhere is started with none.
        var env = AdbPin.AdbEnvironment(own);
        Assert.Equal(count, env.Count);
        if (own) Assert.Equal(("0", "15037"), (env["ADB_MDNS"], env["ANDROID_ADB_SERVER_PORT"]));
    }

    /// <summary>
    /// Each row pairs a hardware id with one compatible id: an MTP or vendor-specific interface is
    /// enough alone, a shared class id counts only with a listed vendor, and a truncated vendor id
    /// matches nothing.
    /// </summary>
    [Theory]
    [InlineData(@"USB\VID_1234&PID_0001", @"USB\MS_COMP_MTP", true)]
    [InlineData(@"USB\VID_1234&PID_0001", @"USB\Class_FF&SubClass_42&Prot_01&Rev_01", true)]
    [InlineData(@"USB\VID_18D1&PID_4EE1", @"USB\Class_06&SubClass_01&Prot_01", true)]
    [InlineData(@"USB\VID_1234&PID_0001", @"USB\Class_06&SubClass_01&Prot_01", false)]
    [InlineData(@"USB\VID_18D", @"USB\Class_02&SubClass_0d", false)]
    public void LooksLikeAndroidNeedsAListedVendorForSharedClasses(string id, string compatible, bool expected) =>
        Assert.Equal(expected, new UsbDeviceFacts(id, null, [compatible], true).LooksLikeAndroid);

    /// <summary>
    /// Each entry holds its own name as text. leaveOpen keeps the stream usable after the archive
    /// is disposed, which is when the zip's central directory is written, so ToArray returns a
    /// complete file.
    /// </summary>
    static byte[] Zip(params string[] names)
    {
        var ms = new MemoryStream();
        using (var z = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var n in names)
                using (var w = new StreamWriter(z.CreateEntry(n).Open())) w.Write(n);
        return ms.ToArray();
    }

    /// <summary>
    /// Mixed separators and letter case check that entry names are matched loosely; fastboot.exe is
    /// present but not wanted.
    /// </summary>
    static readonly string[] Full =
        ["platform-tools/adb.exe", @"platform-tools\AdbWinApi.dll", "PLATFORM-TOOLS/AdbWinUsbApi.dll", "platform-tools/fastboot.exe"];

    /// <summary>
    /// A unique temp parent per call keeps tests apart; old.dll is the stale file that a rebuild
    /// must remove and a failure must keep.
    /// </summary>
    static string OldTree()
    {
        var dest = Path.Combine(Path.GetTempPath(), "padwin-adb-" + Guid.NewGuid().ToString("N"), "adb");
        Directory.CreateDirectory(dest);
        File.WriteAllText(Path.Combine(dest, "old.dll"), "");
        return dest;
    }

    [Fact]
    public void ExtractRebuildsTheDirectoryFromListedNamesOnly()
    {
        var dest = OldTree();
        AdbDownload.Extract(new MemoryStream(Zip(Full)), dest + Path.DirectorySeparatorChar);
        // Only the three listed files remain: old.dll is gone and fastboot.exe was not extracted,
        // even with a trailing separator on dest.
        Assert.Equal(["AdbWinApi.dll", "AdbWinUsbApi.dll", "adb.exe"],
            Directory.GetFiles(dest).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
        // The parent holds nothing but dest, so no staging or backup folder is left beside it.
        Assert.Equal([dest], Directory.GetDirectories(Path.GetDirectoryName(dest)!));
    }

    [Fact]
    public void ExtractMissingADllLeavesTheOldTree()
    {
        var dest = OldTree();
        // Without AdbWinUsbApi.dll the archive is rejected, the old tree stays as it was, and no
        // .new staging folder remains.
        Assert.Throws<InvalidDataException>(() => AdbDownload.Extract(new MemoryStream(Zip(Full[0], Full[1])), dest));
        Assert.True(File.Exists(Path.Combine(dest, "old.dll")));
        Assert.False(Directory.Exists(dest + ".new"));
    }

    /// <summary>
    /// Answers every request with the callback's response, or lets the callback's exception surface
    /// as a failed send.
    /// </summary>
    sealed class Server(Func<HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel) =>
            Task.FromResult(answer());
    }

    [Theory]
    [InlineData("ok", AdbDownloadResult.Installed)]
    [InlineData("404", AdbDownloadResult.NetworkFailed)]
    [InlineData("refused", AdbDownloadResult.NetworkFailed)]
    [InlineData("huge", AdbDownloadResult.ChecksumMismatch)]
    [InlineData("tampered", AdbDownloadResult.ChecksumMismatch)]
    [InlineData("wrongZip", AdbDownloadResult.ChecksumMismatch)]
    [InlineData("unwritable", AdbDownloadResult.WriteFailed)]
    public async Task FetchVerifiesBeforeWriting(string answer, AdbDownloadResult expected)
    {
        var body = answer == "wrongZip" ? Zip(Full[0]) : Zip(Full);
        // The expected SHA-256 as lower-case hex, taken before tampering, so only the tampered
        // body fails to match it.
        var hash = BitConverter.ToString(SHA256.Create().ComputeHash(body)).Replace("-", "").ToLowerInvariant();
        // Flipping one bit in the middle changes the hash but keeps the length.
        if (answer == "tampered") body[body.Length / 2] ^= 1;
        var http = new HttpClient(new Server(() =>
        {
            if (answer == "refused") throw new HttpRequestException("refused");
            var r = new HttpResponseMessage(answer == "404" ? HttpStatusCode.NotFound : HttpStatusCode.OK) { Content = new ByteArrayContent(body) };
            // A declared length of 65 MiB is reported as a checksum mismatch, and so is a
            // correctly hashed zip that lacks files.
            if (answer == "huge") r.Content.Headers.ContentLength = 65L * 1024 * 1024;
            return r;
        }));
        var dest = OldTree();
        // Turning dest into a plain file makes dest/adb impossible to create, so writing fails
        // after verification has passed.
        if (answer == "unwritable") { Directory.Delete(dest, true); File.WriteAllText(dest, ""); dest = Path.Combine(dest, "adb"); }

        Assert.Equal(expected, await AdbDownload.FetchAsync(http, "https://example.invalid/pt.zip", hash, dest));
        // adb.exe exists only after Installed; every other outcome leaves none.
        Assert.Equal(expected == AdbDownloadResult.Installed, File.Exists(Path.Combine(dest, "adb.exe")));
    }

    [Fact]
    public async Task SingleFlightJoinsARunningJob()
    {
        var flight = new SingleFlight<int>();
        var gate = new TaskCompletionSource<int>();
        var first = flight.Run(() => gate.Task, out var started1);
        // The second Run joins the gated job instead of starting its own, so it reports not
        // started and yields 1, not 2.
        var second = flight.Run(() => Task.FromResult(2), out var started2);
        Assert.Equal((true, false), (started1, started2));
        gate.SetResult(1);
        Assert.Equal(1, await second);
        // Once the job has finished nothing is running, and the next Run starts a new job.
        Assert.Null(flight.Running);
        Assert.Equal(3, await flight.Run(() => Task.FromResult(3), out _));
    }
}
