/*
 * Starts the WPF application by reading settings.json from the executable's folder, then opens the
 * slideshow window when those settings name an existing photo folder, or the main window
 * otherwise.
 */
using System;
using System.IO;
using System.Windows;
using System.Text.Json;

namespace PhotoPresenter
{
    public class Program
    {
        [STAThread]
        public static void Main()
        {
            var app = new Application();
            AppSettings? settings = null;
            string settingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.json");
            if (File.Exists(settingsPath))
            {
                // Any read or parse failure leaves settings null, so a corrupt file opens the main
                // window instead of crashing at startup.
                try { settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(settingsPath)); } catch { settings = null; }
            }
            if (settings != null && !string.IsNullOrWhiteSpace(settings.PhotoFolder) && Directory.Exists(settings.PhotoFolder))
            {
                var showWin = new SlideshowWindow(settings);
                app.Run(showWin);
            }
            else
            {
                var win = new MainWindow();
                app.Run(win);
            }
        }
    }
}
