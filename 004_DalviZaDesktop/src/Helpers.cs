/*
 * Static UI helpers shared across views. Files are opened or revealed through platform-specific OS
 * commands, and a launch failure becomes an error toast. Settings raise a process-wide text scale
 * and a theme-change event that views subscribe to. Brushes are resolved for visuals built in
 * code.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace DalviZa.Desktop
{
    public static class Helpers
    {
        /// <summary>Opens an existing file with the operating system's default viewer.</summary>
        public static bool OpenWithSystemViewer(string absolutePath)
        {
            if (!File.Exists(absolutePath))
                return false;
            try
            {
                var info = new ProcessStartInfo
                {
                    FileName = System.OperatingSystem.IsLinux() ? "xdg-open" : System.OperatingSystem.IsMacOS() ? "open" : absolutePath,
                    UseShellExecute = true,
                };
                if (System.OperatingSystem.IsLinux() || System.OperatingSystem.IsMacOS())
                    info.ArgumentList.Add(absolutePath);
                Process.Start(info);
                return true;
            }
            catch (Exception ex)
            {
                ToastWindow.Show($"Could not open the system viewer: {ex.Message}", null, error: true);
                return false;
            }
        }

        /// <summary>Reveals the file/folder in the OS file manager.</summary>
        public static bool RevealInFileManager(string absolutePath)
        {
            try
            {
                if (OperatingSystem.IsMacOS())
                    Process.Start(new ProcessStartInfo("open", ["-R", absolutePath]) { UseShellExecute = true });
                else if (OperatingSystem.IsWindows())
                {
                    var isFile = File.Exists(absolutePath);
                    Process.Start(new ProcessStartInfo("explorer.exe",
                        isFile ? $"/select,\"{absolutePath}\"" : $"/open,\"{Path.GetDirectoryName(absolutePath)}\"")
                        { UseShellExecute = true });
                }
                else
                {
                    var dir = File.Exists(absolutePath) ? Path.GetDirectoryName(absolutePath) : absolutePath;
                    Process.Start(new ProcessStartInfo("xdg-open", [dir ?? "/"]) { UseShellExecute = true });
                }
                return true;
            }
            catch (Exception ex)
            {
                ToastWindow.Show($"Could not reveal in the file manager: {ex.Message}", null, error: true);
                return false;
            }
        }

        // ---- Settings → Appearance: text scale ----
        public static double TextScale { get; private set; } = 1.0;
        public static event Action<double>? TextScaleChanged;
        public static void SetTextScale(double scale)
        {
            // The event fires on every call, even when the value is unchanged.
            TextScale = scale;
            TextScaleChanged?.Invoke(scale);
        }

        // ---- Settings → Appearance: theme ----
        public static event Action? ThemeChanged;
        /// <summary>
        /// Internal, so only this assembly can raise the event that views subscribe to.
        /// </summary>
        internal static void FireThemeChanged() => ThemeChanged?.Invoke();

        /// <summary>Theme brush resolution for views that build visuals imperatively: looks the key
        /// up for the application's current theme variant, then falls back to the application's
        /// own resource dictionary.</summary>
        public static Avalonia.Media.IBrush? Brush(string key)
        {
            var app = Avalonia.Application.Current;
            if (app is null) return null;
            if (app.TryGetResource(key, app.ActualThemeVariant, out var r) && r is Avalonia.Media.IBrush b)
                return b;
            // The fallback reads only the application's own Resources dictionary by key. A key
            // that maps to a non-brush resource also yields null.
            if (app.Resources.TryGetValue(key, out var dict) && dict is Avalonia.Media.IBrush fb)
                return fb;
            return null;
        }
    }
}
