using System;
using System.Collections;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace Automation
{
    /// <summary>
    /// The Windows window functions that WindowAutomation calls: user32 for windows, focus and
    /// DPI awareness, shcore for a monitor's DPI, and the shell's virtual-desktop manager.
    /// </summary>
    internal static class NativeHandles
    {
        public const int WmActivateapp = 0x001C;

        private const uint SmtoAbortifhung = 0x0002;
        private const int MdtEffectiveDpi = 0;
        private const uint MonitorDefaulttonearest = 2;
        private static readonly IntPtr DpiAwarenessContextPerMonitorAwareV2 = new IntPtr(-4);

        /// <summary>
        /// The awareness the thread had before SetDesktopWindowGraphics(true), restored by
        /// SetDesktopWindowGraphics(false).
        /// </summary>
        private static IntPtr _previousDpiAwarenessContext = IntPtr.Zero;

        public enum ShowWindowCommands
        {
            ShowMinimized = 2,
            Restore = 9
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [ComImport]
        [Guid("a5cd92ff-29be-454c-8d04-d82879fb3f1b")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IVirtualDesktopManager
        {
            [PreserveSig]
            int IsWindowOnCurrentVirtualDesktop(IntPtr topLevelWindow, [MarshalAs(UnmanagedType.Bool)] out bool onCurrentDesktop);
        }

        private static readonly Guid VirtualDesktopManagerClsid = new Guid("aa509086-5ca9-4c25-8f95-589d3c07b48a");

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool BringWindowToTop(IntPtr hWnd);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindow(IntPtr lpClassName, string lpWindowName);

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll")]
        public static extern IntPtr SetActiveWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ShowWindow(IntPtr hWnd, ShowWindowCommands nCmdShow);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool EnumDesktopWindows(IntPtr hDesktop, EnumWindowsProc lpfn, IntPtr lParam);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool EnumChildWindows(IntPtr hWndParent, EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern void SwitchToThisWindow(IntPtr hWnd, [MarshalAs(UnmanagedType.Bool)] bool fAltTab);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessageTimeout(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam, uint fuFlags, uint uTimeout, out IntPtr lpdwResult);

        [DllImport("user32.dll")]
        private static extern IntPtr SetThreadDpiAwarenessContext(IntPtr dpiContext);

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromPoint(Point pt, uint dwFlags);

        [DllImport("shcore.dll")]
        private static extern int GetDpiForMonitor(IntPtr hmonitor, int dpiType, out uint dpiX, out uint dpiY);

        public static bool IsWindowHandlerTheForegroundWindowHandle(IntPtr handle)
        {
            return GetForegroundWindow() == handle;
        }

        public static bool IsVisibleApplicationWindow(IntPtr handle)
        {
            return IsWindowVisible(handle);
        }

        /// <summary>
        /// The top-level windows of the current desktop that pass the filter are added to the
        /// list.
        /// </summary>
        public static void EnumerateDesktopWindows(Func<IntPtr, bool> filter, ArrayList windows)
        {
            EnumDesktopWindows(IntPtr.Zero, (hWnd, lParam) => AddIfMatching(hWnd, filter, windows), IntPtr.Zero);
        }

        /// <summary>
        /// Every window below the parent, at any depth, that passes the filter is added to the
        /// list.
        /// </summary>
        public static void EnumerateDesktopWindows(IntPtr parent, Func<IntPtr, bool> filter, ArrayList windows)
        {
            EnumChildWindows(parent, (hWnd, lParam) => AddIfMatching(hWnd, filter, windows), IntPtr.Zero);
        }

        private static bool AddIfMatching(IntPtr hWnd, Func<IntPtr, bool> filter, ArrayList windows)
        {
            if (filter(hWnd))
                windows.Add(hWnd);
            return true;
        }

        /// <summary>
        /// The switch counts as done when the window has become the foreground window.
        /// </summary>
        public static bool SwitchToWindow(IntPtr handle)
        {
            SwitchToThisWindow(handle, true);
            return GetForegroundWindow() == handle;
        }

        /// <summary>
        /// wParam and lParam are put together from their low and high words. The message is given
        /// up after the timeout (in seconds) or when the window's thread hangs.
        /// </summary>
        public static IntPtr SendMessage(IntPtr handle, int message, int wParamLow, int wParamHigh, int lParamLow,
            int lParamHigh, int timeoutSeconds)
        {
            SendMessageTimeout(handle, message, new IntPtr((wParamHigh << 16) | (wParamLow & 0xFFFF)),
                new IntPtr((lParamHigh << 16) | (lParamLow & 0xFFFF)), SmtoAbortifhung, (uint) timeoutSeconds * 1000,
                out var result);
            return result;
        }

        /// <summary>
        /// While on, the thread is per-monitor DPI aware, so window rectangles and monitor DPI are
        /// read in physical pixels; off puts back the awareness the thread had before.
        /// </summary>
        public static void SetDesktopWindowGraphics(bool enabled)
        {
            if (enabled)
                _previousDpiAwarenessContext = SetThreadDpiAwarenessContext(DpiAwarenessContextPerMonitorAwareV2);
            else if (_previousDpiAwarenessContext != IntPtr.Zero)
                SetThreadDpiAwarenessContext(_previousDpiAwarenessContext);
        }

        /// <summary>
        /// The monitor's DPI over the standard 96, so 1.5 on a 144 DPI monitor.
        /// </summary>
        public static float GetMonitorScaleFactor(Screen screen)
        {
            var monitor = MonitorFromPoint(new Point(screen.Bounds.Left, screen.Bounds.Top), MonitorDefaulttonearest);
            Marshal.ThrowExceptionForHR(GetDpiForMonitor(monitor, MdtEffectiveDpi, out var dpiX, out _));
            return dpiX / 96f;
        }

        /// <summary>
        /// This asks the Windows virtual-desktop manager whether the top-level window is on the
        /// desktop the user is looking at.
        /// </summary>
        public static bool IsOnCurrentDesktop(IntPtr handle)
        {
            var manager = (IVirtualDesktopManager) Activator.CreateInstance(Type.GetTypeFromCLSID(VirtualDesktopManagerClsid, true));
            try
            {
                Marshal.ThrowExceptionForHR(manager.IsWindowOnCurrentVirtualDesktop(handle, out var onCurrentDesktop));
                return onCurrentDesktop;
            }
            finally
            {
                Marshal.ReleaseComObject(manager);
            }
        }
    }
}
