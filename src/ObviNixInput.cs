using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace PadWin;

/// <summary>A core call failed: carries the method and the core's error code.</summary>
public sealed class ObviNixInputException : Exception
{
    public string Code { get; }
    public string Method { get; }

    public ObviNixInputException(string method, string code, string message)
        : base($"{method}: {code}: {message}")
    {
        Method = method;
        Code = code;
    }
}

/// <summary>The input core could not be loaded or has the wrong ABI version.</summary>
public sealed class ObviNixInputUnavailableException : Exception
{
    public ObviNixInputUnavailableException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}

/// <summary>
/// Managed wrapper over the obvinix_input_ffi native library.
///
/// obvinix_input_call(method, argsJson) takes and returns UTF-8 JSON, as an
/// ok/error envelope. Results come back as owned pointers the caller releases
/// with obvinix_input_free.
///
/// The library is resolved from the assembly directory.
/// </summary>
public static partial class ObviNixInput
{
    /// <summary>The ABI version this client needs; EnsureAvailable checks the
    /// loaded library against it.</summary>
    public const uint AbiVersion = 1;

    public const string Library = "obvinix_input_ffi";

    [LibraryImport("obvinix_input_ffi", EntryPoint = "obvinix_input_free")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
    private static partial void obvinix_input_free(IntPtr result);

    [LibraryImport("obvinix_input_ffi", EntryPoint = "obvinix_input_abi_version")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
    private static partial uint obvinix_input_abi_version();

    [LibraryImport("obvinix_input_ffi", EntryPoint = "obvinix_input_call", StringMarshalling = StringMarshalling.Utf8)]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
    private static partial ResultHandle obvinix_input_call(string method, string? argsJson);

    public static uint LoadedAbiVersion() => obvinix_input_abi_version();

    /// <summary>
    /// The startup gate: load the core (first use), check the ABI, and return
    /// the core's version object. Throws ObviNixInputUnavailableException naming
    /// what is wrong (missing file, unusable file, version mismatch).
    /// </summary>
    public static JsonElement EnsureAvailable()
    {
        uint loaded;
        // The first P/Invoke into the library is what loads it, so load failures surface on this
        // call.
        try { loaded = obvinix_input_abi_version(); }
        // Only the load-failure shapes get the load-failure text.
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            throw new ObviNixInputUnavailableException(DescribeLoadFailure(e), e);
        }
        // A version check runs before any JSON call, because the envelope format is only known to
        // match at AbiVersion.
        if (loaded != AbiVersion)
            throw new ObviNixInputUnavailableException(DescribeVersionMismatch(loaded));
        return Call("version");
    }

    /// <summary>Explain a failure to load the input core, with the fix.
    /// fileExists overrides the file probe; null probes for the core next to
    /// the app.</summary>
    public static string DescribeLoadFailure(Exception e, bool? fileExists = null)
    {
        var lib = OperatingSystem.IsWindows() ? "obvinix_input_ffi.dll" : "libobvinix_input_ffi";
        // Present but not loadable means a dependency of the core is missing.
        if (e is DllNotFoundException && (fileExists ?? LibraryIsPresent()))
            return $"PadWin can't start: {lib} (the input core) is next to PadWin.exe but can't be loaded, because a library " +
                "it needs is missing. Reinstall PadWin. An input core built without its own C runtime " +
                "needs the Microsoft Visual C++ Redistributable " +
                $"(https://aka.ms/vs/17/release/vc_redist.{(RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : "x64")}.exe).";
        string what;
        if (e is BadImageFormatException)
            what = $"{lib} next to PadWin.exe is built for another processor architecture " +
                   $"({RuntimeInformation.ProcessArchitecture} is needed)";
        else if (e is EntryPointNotFoundException)
            what = $"{lib} next to PadWin.exe is not the input core (an entry point is missing)";
        else
            what = $"{lib} (the input core) is missing next to PadWin.exe";
        return $"PadWin can't start: {what}. " +
               "Reinstall PadWin. For a development build, run scripts/obvinix-input.sh sync windows " +
               "and rebuild (docs/obvinix-input.md).";
    }

    private static bool LibraryIsPresent()
    {
        var lib = OperatingSystem.IsWindows() ? "obvinix_input_ffi.dll"
                : OperatingSystem.IsMacOS() ? "libobvinix_input_ffi.dylib" : "libobvinix_input_ffi.so";
        try { return File.Exists(Path.Combine(AppContext.BaseDirectory, lib)); }
        catch { return false; }
    }

    /// <summary>Explain an ABI version mismatch, with the fix.</summary>
    public static string DescribeVersionMismatch(uint loaded) =>
        $"PadWin can't start: obvinix_input_ffi.dll speaks input-core ABI version {loaded}, and this PadWin needs " +
        $"version {AbiVersion}. Reinstall PadWin. For a development build, run scripts/obvinix-input.sh sync windows " +
        "with the pinned core and rebuild (docs/obvinix-input.md).";

    /// <summary>Raw envelope round-trip.</summary>
    public static string CallEnvelope(string method, string? argsJson)
    {
        ArgumentNullException.ThrowIfNull(method);
        // The SafeHandle takes ownership as soon as the native call returns, so the result is
        // freed even when decoding fails.
        using var result = obvinix_input_call(method, argsJson);
        if (result.IsInvalid)
            throw new OutOfMemoryException($"obvinix_input_call({method}) could not allocate its result");
        bool added = false;
        try
        {
            // AddRef keeps the pointer from being freed while the string is copied out;
            // DangerousRelease only runs when AddRef actually succeeded.
            result.DangerousAddRef(ref added);
            // The envelope is JSON and must not be mangled: UTF-8, not ANSI.
            return Marshal.PtrToStringUTF8(result.DangerousGetHandle()) ?? "";
        }
        finally
        {
            // The handle's own finalizer mustn't free a pointer we still read.
            if (added) result.DangerousRelease();
        }
    }

    /// <summary>Call a method and return its result, or throw
    /// ObviNixInputException carrying the method's own error code and message.</summary>
    public static JsonElement CallJson(string method, string? argsJson)
    {
        string envelope = CallEnvelope(method, argsJson);
        // Disposing the document invalidates its elements, so the ok value is cloned before
        // returning.
        using var doc = JsonDocument.Parse(envelope);
        var root = doc.RootElement;
        if (root.ValueKind == JsonValueKind.Object)
        {
            // An "ok" member wins even when "error" is also present; its value may be any JSON
            // kind, including null.
            if (root.TryGetProperty("ok", out var ok))
                return ok.Clone();
            if (root.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.Object)
            {
                // An error object missing a string code reports "unknown", so callers can always
                // match on Code.
                string code = err.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString()! : "unknown";
                string message = err.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString()! : "";
                throw new ObviNixInputException(method, code, message);
            }
        }
        // Anything that is not an object holding "ok" or an object "error" lands here; the text is
        // cut to 200 characters so a large reply cannot flood the message.
        throw new ObviNixInputException(method, "invalidEnvelope", "not an ok/error envelope: " + Truncate(envelope));
    }

    /// <summary>
    /// Serializer options for call arguments and results: camelCase property
    /// names, null members omitted.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static JsonElement Call(string method, object? args = null) =>
        CallJson(method, args is null ? null : JsonSerializer.Serialize(args, Json));

    public static T Call<T>(string method, object? args = null) =>
        JsonSerializer.Deserialize<T>(Call(method, args), Json)
        ?? throw new ObviNixInputException(method, "invalidResult", "null result");

    /// <summary>Release one core handle.</summary>
    public static bool Release(long handle) => Call("handle.release", new { handle }).GetBoolean();

    private static string Truncate(string s) => s.Length <= 200 ? s : s[..200] + "…";

    internal sealed class ResultHandle : SafeHandle
    {
        public ResultHandle() : base(IntPtr.Zero, ownsHandle: true) { }
        /// <summary>
        /// The native call returns null only when it cannot allocate its result; CallEnvelope
        /// treats that as out-of-memory.
        /// </summary>
        public override bool IsInvalid => handle == IntPtr.Zero;
        protected override bool ReleaseHandle()
        {
            obvinix_input_free(handle);
            return true;
        }
    }
}
