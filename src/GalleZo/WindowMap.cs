/*
 * Keeps windows by name in a static dictionary so they can be found again and brought to the
 * front.
 */
using System.Collections.Generic;
using System.Windows;

namespace GalleZo;

public class WindowMap
{
    static Dictionary<string, Window> map = [];

    public static Window get(string windowName)
    {
        // The null check is needed because Dictionary.TryGetValue throws on a null key.
        if (windowName == null || !map.TryGetValue(windowName, out var window))
            return null;
        return window;
    }

    public static void remove(string windowName)
    {
        map.Remove(windowName);
    }

    public static void set(string windowName, Window window, bool show = true, bool dialog = false)
    {
        // Replaces any window already stored under the name; with dialog set, ShowDialog blocks
        // until the window closes.
        map[windowName] = window;
        if (show)
            if (dialog)
                window.ShowDialog();
            else
                window.Show();
    }

    public static bool show(string windowName)
    {
        var window = get(windowName);
        if (window == null)
            return false;

        // A minimized window is restored first, because activating it alone would leave it
        // minimized.
        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;
        window.Activate();

        return true;
    }
}
