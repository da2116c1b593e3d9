/*
 * Shared test plumbing: Avalonia's headless tests build App, and tests run one at a time because
 * they share the process's HOME and the portal's state. Portal posts JSON to the portal's stub
 * endpoints and to the real login. HomeTest gives each test a fresh home and resets the portal
 * before it, then kills this home's cores and deletes the home afterwards.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using Avalonia;
using Avalonia.Headless;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(SelreRex.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelreRex.Tests;

public static class TestApp
{
    /// <summary>
    /// Builds App, so headless windows get the same theme as the real one.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>The portal stand-in, reached the way the clients reach it (stubs/run's proxy).</summary>
internal static class Portal
{
    /// <summary>
    /// One client for all calls; the relative paths below resolve against this base.
    /// </summary>
    private static readonly HttpClient Http = new() { BaseAddress = new("https://portal.example") };

    /// <summary>
    /// For example, Days(-1) is one day ago in Unix seconds.
    /// </summary>
    public static long Days(int days) => DateTimeOffset.UtcNow.AddDays(days).ToUnixTimeSeconds();

    /// <summary>
    /// The tests treat an end time of 0 as no paid plan; speedBytes sets the speed balance.
    /// </summary>
    public static Task Plan(long endsAt, long speedBytes = 0) =>
        Post("/stub/subscription", new { account = "demo", ends_at = endsAt, speed_remaining_bytes = speedBytes });

    public static Task Set(object overrides) => Post("/stub/set", overrides);

    public static async Task<string> Login()
    {
        var response = await Post("/api/v1/login", new { account = "demo", password = "demo-pass", remember = true });
        return (await response.Content.ReadFromJsonAsync<Auth>())!.token;
    }

    /// <summary>
    /// Any non-success status throws, so a failed setup fails the test at once.
    /// </summary>
    private static async Task<HttpResponseMessage> Post(string path, object body) =>
        (await Http.PostAsJsonAsync(path, body)).EnsureSuccessStatusCode();
}

/// <summary>Each test runs with a HOME of its own and an unpaid account.</summary>
public abstract class HomeTest : IAsyncLifetime
{
    protected readonly string Home = Directory.CreateTempSubdirectory("alretor-").FullName;

    public async Task InitializeAsync()
    {
        // Process-wide, which the in-process desktop window reads; this is one reason tests do not
        // run in parallel.
        Environment.SetEnvironmentVariable("HOME", Home);
        // Empty overrides reset the portal before the plan is set to none.
        await Portal.Set(new { });
        await Portal.Plan(0);
    }

    protected string Path(string name) => System.IO.Path.Combine(Home, ".alretor", name);

    /// <summary>The running cores that this HOME's client extracted.</summary>
    protected IEnumerable<Process> Cores() => Directory.GetDirectories("/proc").Where(p =>
    {
        // A process may exit or refuse reads during the scan, so any read error counts as not a
        // core.
        try { return File.ReadAllText(p + "/cmdline").Contains(Path("core/sing-box")); } catch { return false; }
    }).Select(p => Process.GetProcessById(int.Parse(System.IO.Path.GetFileName(p))));

    protected bool CoreRunning() => Cores().Any();

    protected async Task SaveSession(string token)
    {
        // Path("") is the data folder itself.
        Directory.CreateDirectory(Path(""));
        await File.WriteAllTextAsync(Path("session.token"), token);
    }

    protected static async Task Until(Func<bool> condition, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            // Checked only after a failed poll, so a condition that is already true returns
            // without waiting.
            if (DateTime.UtcNow > end) throw new TimeoutException("condition not met");
            await Task.Delay(50);
        }
    }

    public Task DisposeAsync()
    {
        // Kills cores a failed test left behind; a failed delete is ignored.
        foreach (var core in Cores()) core.Kill();
        try { Directory.Delete(Home, true); } catch { }
        return Task.CompletedTask;
    }
}
