/*
 * Entry point. Builds the Avalonia application on the platform it detects and runs it with the
 * classic desktop lifetime, which App fills with the main window.
 */
using System;
using Avalonia;

namespace RealProtocolSelector;

internal class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        return AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
    }
}
