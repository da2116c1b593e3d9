using System.Runtime.InteropServices;

namespace SelreRex;

/// <summary>
/// On Windows the client keeps a hidden console of its own. A core started with
/// CreateNoWindow=false shares it, so SendBreak can ask the core to stop with Ctrl+C while this
/// process ignores that Ctrl+C. Elsewhere Ready stays false and SendBreak returns false.
/// </summary>
internal static class WinConsole
{
    private delegate bool CtrlHandler(uint type);

    // Kept in a field so the collector never frees the delegate that the console still calls.
    private static readonly CtrlHandler IgnoreCtrlC = type => type == 0;

    public static bool Ready { get; private set; }

    public static void Prepare()
    {
        if (!OperatingSystem.IsWindows() || !AllocConsole()) return;
        ShowWindow(GetConsoleWindow(), 0);
        Ready = SetConsoleCtrlHandler(IgnoreCtrlC, true);
    }

    public static bool SendBreak() => Ready && GenerateConsoleCtrlEvent(0, 0);

    [DllImport("kernel32.dll")] private static extern bool AllocConsole();
    [DllImport("kernel32.dll")] private static extern IntPtr GetConsoleWindow();
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr window, int command);
    [DllImport("kernel32.dll")] private static extern bool SetConsoleCtrlHandler(CtrlHandler handler, bool add);
    [DllImport("kernel32.dll")] private static extern bool GenerateConsoleCtrlEvent(uint ctrlEvent, uint processGroup);
}
