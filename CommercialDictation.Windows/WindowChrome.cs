using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace CommercialDictation.Windows;

/// <summary>
/// Paints each window's own title bar to match its content, through the
/// Desktop Window Manager.
///
/// The system title bar is kept, and only its colours follow the theme;
/// ApplyAll repaints windows that are already open. In High Contrast the
/// system's own bar stays, in its own colours.
///
/// Caption colours need Windows 11: on Windows 10 and RDP the calls are
/// rejected and the system bar stays.
/// </summary>
public static class WindowChrome
{
    // Values documented for Windows 11. On Windows 10 an unknown attribute
    // is simply rejected, which is the fallback we want.
    private const int UseImmersiveDarkMode = 20;
    /// <summary>
    /// Attributes 35 and 36 take a COLORREF, matching ColorRef below.
    /// </summary>
    private const int CaptionColor = 35;
    private const int TextColor = 36;
    /// <summary>DWMWA_COLOR_DEFAULT: hands a caption or text colour back to the system.</summary>
    private const int SystemColor = unchecked((int)0xFFFFFFFF);

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);

    /// <summary>
    /// Colours the title bar now if the window already has a handle,
    /// otherwise once it gets one. The window's size is also limited to the
    /// work area, because a small screen and taskbar can make the minimum
    /// larger than the usable screen, with no way to reach what is cut off.
    /// </summary>
    public static void Attach(Window window)
    {
        FitToScreen(window);
        // A window attached after its handle exists would never see SourceInitialized, so it is
        // coloured at once.
        if (new WindowInteropHelper(window).Handle != nint.Zero)
        {
            Apply(window);
            return;
        }

        window.SourceInitialized += (_, _) => Apply(window);
    }

    public static void Apply(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        // With no handle there is nothing to paint.
        if (handle == nint.Zero)
        {
            return;
        }

        // In High Contrast the system colours must win, also over colours set before it came on.
        if (SystemParameters.HighContrast)
        {
            int light = 0, system = SystemColor;
            DwmSetWindowAttribute(handle, UseImmersiveDarkMode, ref light, sizeof(int));
            DwmSetWindowAttribute(handle, CaptionColor, ref system, sizeof(int));
            DwmSetWindowAttribute(handle, TextColor, ref system, sizeof(int));
            return;
        }

        // The window's own background, not the desktop's: the title bar is
        // part of this window and must not be a different shade from it.
        var surface = ResourceColor("Surface");
        var ink = ResourceColor("Ink");
        // Rec. 601 luma: white (255,255,255) gives 255 and light mode, black gives 0 and dark
        // mode.
        var dark = (surface.R * 0.299 + surface.G * 0.587 + surface.B * 0.114) < 128 ? 1 : 0;

        // Each call may be rejected, which is exactly what we want on
        // Windows 10 (the system title bar stays) and on RDP.
        DwmSetWindowAttribute(handle, UseImmersiveDarkMode, ref dark, sizeof(int));

        var caption = ColorRef(surface);
        DwmSetWindowAttribute(handle, CaptionColor, ref caption, sizeof(int));

        var text = ColorRef(ink);
        DwmSetWindowAttribute(handle, TextColor, ref text, sizeof(int));
    }

    public static void FitToScreen(Window window)
    {
        var area = SystemParameters.WorkArea;
        // On a 1366×728 work area the limit is 1334×696; the 320×240 floor holds on tiny screens.
        var maximumWidth = Math.Max(320, area.Width - 32);
        var maximumHeight = Math.Max(240, area.Height - 32);

        // Minimums are lowered too, or WPF would enforce them over the shrunken size.
        window.MinWidth = Math.Min(window.MinWidth, maximumWidth);
        window.MinHeight = Math.Min(window.MinHeight, maximumHeight);
        // A NaN width means sized to content, which is left alone.
        if (!double.IsNaN(window.Width))
        {
            window.Width = Math.Min(window.Width, maximumWidth);
        }

        if (!double.IsNaN(window.Height))
        {
            window.Height = Math.Min(window.Height, maximumHeight);
        }
    }

    public static void ApplyAll()
    {
        // Requires a running Application; windows without a handle are skipped inside Apply.
        foreach (Window window in Application.Current.Windows)
        {
            Apply(window);
        }
    }

    private static Color ResourceColor(string key) =>
        Application.Current.Resources[key] is SolidColorBrush brush
            ? brush.Color
            : Colors.White;

    /// <summary>COLORREF is 0x00BBGGRR.</summary>
    private static int ColorRef(Color color) => color.R | (color.G << 8) | (color.B << 16);
}
