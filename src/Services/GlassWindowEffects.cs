using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace WindowsMaintenanceTool.Services;

/// <summary>
/// Applies native Windows 11 chrome (Mica backdrop + rounded corners) to match the app's dark glass UI.
/// </summary>
public static class GlassWindowEffects
{
    private const int DwmwaUseImmersiveDarkMode = 20;
    private const int DwmwaWindowCornerPreference = 33;
    private const int DwmwaSystemBackdropType = 38;

    private const int DwmwcpRound = 2;
    private const int DwmsbtMainwindow = 2; // Mica

    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int dwAttribute, ref int pvAttribute, int cbAttribute);

    /// <summary>
    /// The handle stays zero until the window's HWND exists, so calling this earlier does nothing;
    /// call it once the source is initialized.
    /// </summary>
    public static void ApplyDarkChrome(Window window)
    {
        try
        {
            var handle = new WindowInteropHelper(window).Handle;
            if (handle == IntPtr.Zero)
                return;

            var dark = 1;
            // With PreserveSig, a failing HRESULT is returned and ignored rather than thrown. The
            // catch handles only failures to load the entry point.
            DwmSetWindowAttribute(handle, DwmwaUseImmersiveDarkMode, ref dark, sizeof(int));

            var rounded = DwmwcpRound;
            DwmSetWindowAttribute(handle, DwmwaWindowCornerPreference, ref rounded, sizeof(int));
        }
        catch
        {
            // Older Windows builds ignore these; WPF chrome still works.
        }
    }

    /// <summary>
    /// The same handle rule applies here: the call has no effect before the HWND exists.
    /// </summary>
    public static void ApplyMicaBackdrop(Window window)
    {
        try
        {
            var handle = new WindowInteropHelper(window).Handle;
            if (handle == IntPtr.Zero)
                return;

            var mica = DwmsbtMainwindow;
            DwmSetWindowAttribute(handle, DwmwaSystemBackdropType, ref mica, sizeof(int));
        }
        catch
        {
            // Mica requires Windows 11; fallback keeps app usable on Windows 10.
        }
    }
}
