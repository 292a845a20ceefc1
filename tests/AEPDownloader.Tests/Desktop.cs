using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace AEPDownloader.Tests
{
    /// <summary>
    /// Drives the program's windows on the test display, as a person would: xdotool finds, focuses
    /// and clicks them, and Close asks a window to close as a window manager does.
    /// </summary>
    public static class Desktop
    {
        public static string Xdo(params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("xdotool", string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")));
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            using (Process xdotool = Process.Start(info))
            {
                string output = xdotool.StandardOutput.ReadToEnd();
                xdotool.WaitForExit();
                return output.Trim();
            }
        }

        /// <summary>
        /// The id of the first window whose name is exactly name, waiting for it to appear.
        /// </summary>
        public static string Find(string name)
        {
            string id = string.Empty;
            if (!Wait.For(() => (id = Xdo("search", "--name", "^" + name + "$").Split('\n')[0]).Length > 0))
                throw new TimeoutException("No window named '" + name + "'.");
            return id;
        }

        public static void Click(string name)
        {
            Xdo("mousemove", "--window", Find(name), "5", "5", "click", "1");
        }

        public static void Press(string name, string key)
        {
            Xdo("windowfocus", Find(name));
            Xdo("key", key);
        }

        [StructLayout(LayoutKind.Explicit, Size = 192)]
        private struct XClientMessageEvent
        {
            [FieldOffset(0)] public int type;
            [FieldOffset(24)] public IntPtr display;
            [FieldOffset(32)] public IntPtr window;
            [FieldOffset(40)] public IntPtr message_type;
            [FieldOffset(48)] public int format;
            [FieldOffset(56)] public IntPtr data0;
        }

        [DllImport("libX11.so.6")] private static extern IntPtr XOpenDisplay(string name);
        [DllImport("libX11.so.6")] private static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
        [DllImport("libX11.so.6")] private static extern int XSendEvent(IntPtr display, IntPtr window, bool propagate, IntPtr mask, ref XClientMessageEvent e);
        [DllImport("libX11.so.6")] private static extern int XCloseDisplay(IntPtr display);

        /// <summary>
        /// Sends WM_DELETE_WINDOW, what a window manager sends when the close box is clicked.
        /// </summary>
        public static void Close(string name)
        {
            IntPtr display = XOpenDisplay(null);
            XClientMessageEvent e = new XClientMessageEvent
            {
                type = 33, // ClientMessage
                display = display,
                window = new IntPtr(long.Parse(Find(name))),
                message_type = XInternAtom(display, "WM_PROTOCOLS", false),
                format = 32,
                data0 = XInternAtom(display, "WM_DELETE_WINDOW", false)
            };
            XSendEvent(display, e.window, false, IntPtr.Zero, ref e);
            XCloseDisplay(display);
        }
    }
}
