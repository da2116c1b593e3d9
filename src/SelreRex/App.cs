/*
 * Boots the Avalonia app with the Fluent theme and, under the classic desktop lifetime, makes
 * MainWindow the main window.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Fluent;

namespace SelreRex;

internal class App : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow();
        base.OnFrameworkInitializationCompleted();
    }

    [STAThread]
    public static void Main(string[] args)
    {
        // Runs before the app starts, so the hidden console exists before any core is launched.
        WinConsole.Prepare();
        AppBuilder.Configure<App>().UsePlatformDetect().StartWithClassicDesktopLifetime(args);
    }
}
