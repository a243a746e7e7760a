using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace RevitLiteShare.UI
{
    /// <summary>
    /// Windows 11 window chrome through DWM attributes: dark title mode, rounded corners (build
    /// 22000+) and the blurred system backdrop (build 22621+). Elsewhere both flags stay false.
    /// </summary>
    public static class GlassEffect
    {
        private const int DwmwaUseImmersiveDarkMode = 20;
        private const int DwmwaWindowCornerPreference = 33;
        private const int DwmwaSystemBackdropType = 38;
        private const int DwmwcpRound = 2;
        private const int DwmsbtTransientWindow = 3; // acrylic

        public static bool SupportsSystemBackdrop => OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22621);

        public static GlassResult Apply(Window window, bool dark)
        {
            var result = new GlassResult();
            if (window == null || !OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000)) return result;
            try
            {
                IntPtr hwnd = new WindowInteropHelper(window).EnsureHandle();
                if (hwnd == IntPtr.Zero) return result;
                Set(hwnd, DwmwaUseImmersiveDarkMode, dark ? 1 : 0);
                result.Rounded = Set(hwnd, DwmwaWindowCornerPreference, DwmwcpRound);
                // A layered window cannot show a system backdrop.
                if (SupportsSystemBackdrop && !window.AllowsTransparency)
                {
                    // The backdrop shows only where WPF leaves the client area transparent and the
                    // frame reaches into it.
                    var source = HwndSource.FromHwnd(hwnd);
                    if (source?.CompositionTarget != null) source.CompositionTarget.BackgroundColor = Colors.Transparent;
                    var margins = new Margins { Left = -1, Right = -1, Top = -1, Bottom = -1 };
                    result.Blurred = DwmExtendFrameIntoClientArea(hwnd, ref margins) == 0
                        && Set(hwnd, DwmwaSystemBackdropType, DwmsbtTransientWindow);
                }
            }
            catch (DllNotFoundException) { result = new GlassResult(); }
            catch (EntryPointNotFoundException) { result = new GlassResult(); }
            return result;
        }

        private static bool Set(IntPtr hwnd, int attribute, int value) =>
            DwmSetWindowAttribute(hwnd, attribute, ref value, sizeof(int)) == 0;

        [StructLayout(LayoutKind.Sequential)]
        private struct Margins
        {
            public int Left, Right, Top, Bottom;
        }

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        [DllImport("dwmapi.dll")]
        private static extern int DwmExtendFrameIntoClientArea(IntPtr hwnd, ref Margins margins);
    }
}
