using System.Runtime.InteropServices;
using System.Text;

namespace Pelnetix.Windows;

// The members of newer .NET that the code uses and net48 lacks, each doing what the .NET one does
// as far as net48 allows.

static class MathF
{
    public static float Sin(float x) => (float)Math.Sin(x);
}

enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

static class Net48Extensions
{
    extension(Application)
    {
        /// <summary>
        /// Sets the process's DPI awareness before the first window; false where Windows is too old
        /// to take it.
        /// </summary>
        public static bool SetHighDpiMode(HighDpiMode mode)
        {
            nint context = mode switch
            {
                HighDpiMode.DpiUnaware => -1,
                HighDpiMode.SystemAware => -2,
                HighDpiMode.PerMonitor => -3,
                HighDpiMode.PerMonitorV2 => -4,
                _ => -5,
            };
            try { return SetProcessDpiAwarenessContext(context); }
            catch (EntryPointNotFoundException) { return false; }
        }
    }

    extension(nint)
    {
        public static nint Zero => 0;
    }

    extension(Marshal)
    {
        public static nint StringToCoTaskMemUTF8(string? s)
        {
            if (s is null) return 0;
            byte[] bytes = Encoding.UTF8.GetBytes(s);
            nint p = Marshal.AllocCoTaskMem(bytes.Length + 1);
            Marshal.Copy(bytes, 0, p, bytes.Length);
            Marshal.WriteByte(p, bytes.Length, 0);
            return p;
        }

        public static string? PtrToStringUTF8(nint p)
        {
            if (p == 0) return null;
            int n = 0;
            while (Marshal.ReadByte(p, n) != 0) n++;
            byte[] bytes = new byte[n];
            Marshal.Copy(p, bytes, 0, n);
            return Encoding.UTF8.GetString(bytes);
        }
    }

    [DllImport("user32.dll")] private static extern bool SetProcessDpiAwarenessContext(nint context);
}
