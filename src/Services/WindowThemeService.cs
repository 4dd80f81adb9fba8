/*
 * Asks the desktop window manager to draw a window's title bar in dark mode once the window has a
 * native handle.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace QuaroRia.Services;

public static class WindowThemeService
{
    private const int UseImmersiveDarkMode = 20;

    public static void ApplyDarkTitleBar(Window window)
    {
        // The handle exists only from SourceInitialized on, so the attribute is set in that
        // handler; if this is called after the event has fired, the handler never runs.
        window.SourceInitialized += (_, _) =>
        {
            var windowHandle = new WindowInteropHelper(window).Handle;
            var enableDarkMode = 1;

            DwmSetWindowAttribute(
                windowHandle,
                UseImmersiveDarkMode,
                ref enableDarkMode,
                Marshal.SizeOf<int>());
        };
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(
        nint windowHandle,
        int attribute,
        ref int attributeValue,
        int attributeSize);
}
