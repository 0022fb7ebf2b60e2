// What net48 lacks of the .NET 5+ surface the code uses and the Polyfill package does not give.
namespace System.Runtime.InteropServices
{
    // The declaration side of ObviNixInput's LibraryImports; their implementation parts are
    // DllImports (ObviNixInput.Native.cs).
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class LibraryImportAttribute(string libraryName) : Attribute
    {
        /// <summary>
        /// LibraryName keeps the constructor's argument; EntryPoint and StringMarshalling are named
        /// arguments that a usage may set.
        /// </summary>
        public string LibraryName { get; } = libraryName;
        public string? EntryPoint { get; set; }
        public StringMarshalling StringMarshalling { get; set; }
    }

    /// <summary>
    /// Gives the StringMarshalling property its type, so a usage can name any of these three
    /// members.
    /// </summary>
    internal enum StringMarshalling { Custom, Utf8, Utf16 }

    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class UnmanagedCallConvAttribute : Attribute
    {
        public Type[]? CallConvs { get; set; }
    }
}

namespace PadWin
{
    using System.Diagnostics;
    using System.Runtime.InteropServices;
    using System.Text;

    internal static class Compat
    {
        /// <summary>
        /// Stopwatch ticks become milliseconds, multiplying before dividing so sub-second ticks
        /// aren't lost: at a frequency of 10,000,000, a timestamp of 25,000,000 gives 2,500.
        /// </summary>
        extension(Environment)
        {
            /// <summary>Milliseconds on a monotonic clock.</summary>
            public static long TickCount64 => Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;
        }

        extension(Task task)
        {
            // Faulted and canceled tasks give false, as do tasks still running.
            public bool IsCompletedSuccessfully => task.Status == TaskStatus.RanToCompletion;
        }

        extension(double)
        {
            public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
        }

        extension(Marshal)
        {
            public static string? PtrToStringUTF8(IntPtr p)
            {
                // A zero pointer gives null; a pointer to a zero byte gives an empty string.
                if (p == IntPtr.Zero) return null;
                // Counts the bytes up to the first zero; that zero is neither copied nor decoded.
                int n = 0;
                while (Marshal.ReadByte(p, n) != 0) n++;
                var bytes = new byte[n];
                Marshal.Copy(p, bytes, 0, n);
                return Encoding.UTF8.GetString(bytes);
            }
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        extension(TextBox box)
        {
            /// <summary>The grey hint shown while the box is empty (EM_SETCUEBANNER).</summary>
            public string PlaceholderText
            {
                set
                {
                    void Apply()
                    {
                        // Only a missing user32 entry point or DLL is ignored; any other exception
                        // reaches the caller.
                        try { SendMessage(box.Handle, 0x1501, IntPtr.Zero, value); }
                        catch (Exception e) when (e is EntryPointNotFoundException or DllNotFoundException) { }
                    }
                    // Reading Handle before the window exists would create it early, so the
                    // message waits for HandleCreated. That handler stays attached and applies the
                    // text again whenever the handle is recreated.
                    if (box.IsHandleCreated) Apply(); else box.HandleCreated += (_, _) => Apply();
                }
            }
        }
    }
}
