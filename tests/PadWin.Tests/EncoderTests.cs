/*
 * Checks the Annex B parser and the H.264 encoder choice. Parse pushes a stream in chunks of a
 * given size, then flushes, and writes each parameter set and each grouped picture as hex text, so
 * every chunk size must give the same list. The encoder test runs a shell script as ffmpeg:
 * software until the probe ends, then the encoder the probe proved, then the next one once that
 * one is marked failed.
 */
namespace PadWin.Tests;

public class EncoderTests
{
    // SPS, PPS and an IDR slice behind four-byte start codes, then a picture of two slices (the
    // second continues it: first_mb not zero), an access unit delimiter, and one more slice.
    static readonly byte[] Stream =
    [
        0, 0, 0, 1, 0x67, 0x42, 0x00, 0x1E,
        0, 0, 0, 1, 0x68, 0xCE, 0x38, 0x80,
        0, 0, 0, 1, 0x65, 0x88, 0x84,
        0, 0, 1, 0x41, 0x9A,
        0, 0, 1, 0x41, 0x1A, 0x22,
        0, 0, 1, 0x09, 0xF0,
        0, 0, 1, 0x41, 0x1A, 0x33,
    ];

    static string Hex(byte[] b) => BitConverter.ToString(b);

    static List<string> Parse(byte[] data, int chunk, Action<byte[]>? onSet = null)
    {
        var got = new List<string>();
        var p = new AnnexBParser
        {
            OnParameterSet = onSet ?? (nal => got.Add("PS " + Hex(nal))),
            OnAccessUnit = (au, key) => got.Add((key ? "IDR " : "AU ") + string.Join(" ", au.Select(Hex))),
        };
        // The last push is cut short: the 45-byte stream goes as fifteen 3-byte pushes, or as one
        // push of 45.
        for (int i = 0; i < data.Length; i += chunk)
            p.Push(data.AsSpan(i, Math.Min(chunk, data.Length - i)));
        p.Flush();
        return got;
    }

    /// <summary>
    /// The two slices that begin with 41-9A and 41-1A-22 form one picture, and the delimiter 09-F0
    /// shows up in no entry.
    /// </summary>
    [Theory]
    [InlineData(1)]
    [InlineData(3)]
    [InlineData(1000)]
    public void SplitsNalsAndGroupsPicturesWhateverThePushSize(int chunk) =>
        Assert.Equal(
        [
            "PS 67-42-00-1E", "PS 68-CE-38-80", "IDR 65-88-84", "AU 41-9A 41-1A-22", "AU 41-1A-33",
        ], Parse(Stream, chunk));

    /// <summary>
    /// With both parameter sets throwing, only the IDR and the two pictures are recorded.
    /// </summary>
    [Fact]
    public void ThrowingParameterSetHandlerDoesNotStopParsing() =>
        Assert.Equal(3, Parse(Stream, 1000, _ => throw new InvalidOperationException()).Count);

    // A stand-in ffmpeg: NVENC sends a keyframe without parameter sets, QSV exits with an error,
    // and every other encoder sends SPS, PPS and IDR.
    const string FakeFfmpeg = """
        #!/bin/sh
        cat > /dev/null
        case "$*" in
        *h264_nvenc*) printf '\000\000\000\001\145\210\204' ;;
        *h264_qsv*) echo "no device" >&2; exit 1 ;;
        *) printf '\000\000\000\001\147\102\000\036\000\000\000\001\150\316\070\200\000\000\000\001\145\210\204' ;;
        esac
        """;

    [Fact]
    public void SoftwareUntilProbedThenFirstProvenEncoderAndPastFailures()
    {
        var ffmpeg = Path.Combine(Path.GetTempPath(), $"padwin-ffmpeg-{Guid.NewGuid():N}");
        // Carriage returns are stripped so that sh reads plain newline-ended lines.
        File.WriteAllText(ffmpeg, FakeFfmpeg.Replace("\r", "") + "\n");
        System.Diagnostics.Process.Start("chmod", $"+x {ffmpeg}")!.WaitForExit();

        var early = H264Encoders.Current(ffmpeg);
        Assert.Equal(H264Encoders.Software, early.Name);
        Assert.Contains(" -g 60 -bf 0 -b:v 2000k -maxrate 2000k -bufsize 1000k ", early.Args(30, 2000));

        // The probe runs on its own, so this polls every 100 ms for up to 60 seconds.
        var until = DateTime.UtcNow.AddSeconds(60);
        while (H264Encoders.Probed is null && DateTime.UtcNow < until) Thread.Sleep(100);
        // The script gives NVENC no parameter sets and makes QSV exit with an error.
        Assert.Equal("h264_amf", H264Encoders.Probed?.Name);

        H264Encoders.MarkFailed("h264_amf", "test");
        Assert.Equal("h264_mf", H264Encoders.Current(ffmpeg).Name);
        File.Delete(ffmpeg);
    }
}
