using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using System.Runtime.InteropServices;
using Windows.Graphics;

namespace DalleVel.Services;

/// <summary>ウィンドウを、それがある画面の作業領域の中に置く。大きさは DIP で受け取り、画面の DPI で拡大する。</summary>
public static class WindowPlacement
{
    public static void Center(Window window, int width, int height)
    {
        var (area, size) = Measure(window, width, height);
        // Integer division: with a 1920-pixel area and a 1320-pixel window, the left edge is
        // area.X + 300.
        window.AppWindow.MoveAndResize(new RectInt32(
            area.X + (area.Width - size.Width) / 2, area.Y + (area.Height - size.Height) / 2, size.Width, size.Height));
    }

    /// <summary>作業領域の右下に、余白 <paramref name="margin"/>（DIP）を空けて置く。</summary>
    public static void MoveToWorkAreaCorner(Window window, int width, int height, int margin)
    {
        var (area, size) = Measure(window, width, height);
        // The margin is scaled by the same DPI as the size.
        int gap = Scale(window, margin);
        window.AppWindow.MoveAndResize(new RectInt32(
            area.X + area.Width - size.Width - gap, area.Y + area.Height - size.Height - gap, size.Width, size.Height));
    }

    private static (RectInt32 Area, SizeInt32 Size) Measure(Window window, int width, int height)
    {
        // Nearest still gives a display when the window is off every screen.
        var area = DisplayArea.GetFromWindowId(window.AppWindow.Id, DisplayAreaFallback.Nearest).WorkArea;
        // The window never grows past its display's work area.
        var size = new SizeInt32(Math.Min(Scale(window, width), area.Width), Math.Min(Scale(window, height), area.Height));
        return (area, size);
    }

    /// <summary>
    /// 96 DPI is 100% scale: at 144 DPI, 880 DIP becomes 1320 pixels, rounded to the nearest pixel.
    /// </summary>
    private static int Scale(Window window, int dips)
        => (int)Math.Round(dips * GetDpiForWindow(Win32Interop.GetWindowFromWindowId(window.AppWindow.Id)) / 96.0);

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(IntPtr hwnd);
}
