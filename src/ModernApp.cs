/*
 * Loads the app's XAML, then for desktop launches creates the main window and, when started with
 * --self-test, runs a self-test once it opens.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;

namespace AetherWall
{
    public class ModernApp : Application
    {
        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public override void OnFrameworkInitializationCompleted()
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
            {
                // Closing windows no longer ends the process; the app keeps running until shutdown
                // is requested explicitly.
                lifetime.ShutdownMode = Avalonia.Controls.ShutdownMode.OnExplicitShutdown;
                var window = new ModernWindow();
                lifetime.MainWindow = window;

                // Null Args counts as no arguments; the flag must match exactly, anywhere in the
                // list.
                if (System.Array.IndexOf(lifetime.Args ?? System.Array.Empty<string>(), "--self-test") >= 0)
                {
                    window.Opened += async (_, _) => await ModernSelfTest.Run(window);
                }
            }
            base.OnFrameworkInitializationCompleted();
        }
    }
}
