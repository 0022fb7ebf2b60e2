using System.Runtime.InteropServices;

namespace PadWin;

// net48 has no LibraryImport generator: these are the implementation parts of its three partial
// methods, as plain DllImports (UTF-8 strings in, the SafeHandle out).
public static partial class ObviNixInput
{
    [DllImport(Library, EntryPoint = "obvinix_input_free", CallingConvention = CallingConvention.Cdecl)]
    private static extern partial void obvinix_input_free(IntPtr result);

    [DllImport(Library, EntryPoint = "obvinix_input_abi_version", CallingConvention = CallingConvention.Cdecl)]
    private static extern partial uint obvinix_input_abi_version();

    [DllImport(Library, EntryPoint = "obvinix_input_call", CallingConvention = CallingConvention.Cdecl)]
    private static extern partial ResultHandle obvinix_input_call(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string method, [MarshalAs(UnmanagedType.LPUTF8Str)] string? argsJson);
}
