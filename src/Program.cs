/*
 * Logs in to the portal, fetches a proxy configuration for the chosen mode, checks it with a
 * bundled sing-box binary and then runs sing-box in the foreground. A saved bearer token in the
 * per-user ".alretor" folder is reused when the server accepts it; otherwise the user is prompted
 * to log in. The same folder holds the saved mode, the extracted core and the configuration. Any
 * exception during these steps is printed, followed by an emergency notice, and the exit code is
 * set to 1.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

Console.Title = "AlreTor Connect";
Console.WriteLine("AlreTor Connect 1.0 - 回到祖国");
await FetchProductNoticeAsync();
try
{
    // Requests below use paths relative to this base address, and each one is limited to 30
    // seconds.
    using var http = new HttpClient { BaseAddress = new Uri("https://portal.example"), Timeout = TimeSpan.FromSeconds(30) };
    http.DefaultRequestHeaders.UserAgent.ParseAdd("SelreRex/1.0");
    var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".alretor");
    var sessionFile = Path.Combine(directory, "session.token");
    // A missing file gives an empty token, which sends control to the interactive login.
    var token = File.Exists(sessionFile) ? (await File.ReadAllTextAsync(sessionFile)).Trim() : "";
    if (token.Length > 0)
    {
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var check = await http.GetAsync("/api/v1/account");
        // A rejected saved token (401 or 403) is discarded and the session file is deleted. The code
        // then falls through to the interactive login below. Any other failure keeps the file, and
        // the account call below reports it.
        if (check.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            token = "";
            http.DefaultRequestHeaders.Authorization = null;
            File.Delete(sessionFile);
        }
        else if (check.IsSuccessStatusCode) Console.WriteLine("已恢复保存的登录状态。");
    }
    if (token.Length == 0)
    {
        Console.Write("账户或邮箱: ");
        var account = Console.ReadLine()?.Trim() ?? "";
        Console.Write("密码: ");
        var password = ReadPassword();
        Console.Write("保存登录状态 30 天？[Y/n]: ");
        // Any answer other than "n" or "N" means yes, including an empty line or end of input,
        // which gives null.
        var remember = !string.Equals(Console.ReadLine()?.Trim(), "n", StringComparison.OrdinalIgnoreCase);
        // The anonymous object is serialized with the property names account, password and
        // remember.
        var login = await http.PostAsJsonAsync("/api/v1/login", new { account, password, remember });
        if (!login.IsSuccessStatusCode) throw new Exception($"登录失败（HTTP {(int)login.StatusCode}）");
        var auth = await login.Content.ReadFromJsonAsync<Auth>() ?? throw new Exception("登录响应无效");
        token = auth.token;
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (remember)
        {
            Directory.CreateDirectory(directory);
            await File.WriteAllTextAsync(sessionFile, token);
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(sessionFile, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
    }
    var accountInfo = await http.GetFromJsonAsync<AccountInfo>("/api/v1/account") ?? throw new Exception("账户信息无效");
    // EndsAt is Unix seconds; for example 86400 becomes 1970-01-02 00:00 UTC, shown in local time.
    var ends = DateTimeOffset.FromUnixTimeSeconds(accountInfo.EndsAt).ToLocalTime().ToString("yyyy-MM-dd HH:mm");
    Console.WriteLine($"当前套餐：{accountInfo.plan_name} · 有效期：{ends}（本机时间）");
    var modeFile = Path.Combine(directory, "mode.txt");
    var mode = File.Exists(modeFile) ? (await File.ReadAllTextAsync(modeFile)).Trim() : "smart";
    Console.WriteLine("连接模式：\n  1. 智能加速（推荐）— 国内与局域网直连，其他流量走节点\n  2. 全局代理 — 所有公网流量走节点");
    Console.Write("选择 [1/2，直接回车保持当前模式]: ");
    var modeInput = Console.ReadLine()?.Trim();
    // "2" selects global and "1" selects smart. Any other input keeps the saved mode only if it is
    // exactly "global", so a saved "Global" or a missing file gives smart.
    mode = modeInput == "2" ? "global" : modeInput == "1" ? "smart" : mode == "global" ? "global" : "smart";
    // This is needed because the login path creates the folder only when the token is remembered.
    Directory.CreateDirectory(directory);
    await File.WriteAllTextAsync(modeFile, mode);
    if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(modeFile, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    var bytes = await http.GetByteArrayAsync("/api/v1/config?mode=" + mode);
    var binary = ExtractCore(directory);
    Directory.CreateDirectory(directory);
    var target = Path.Combine(directory, "config.json");
    var temporary = target + ".tmp";
    // The new configuration goes to a temporary file first. If the check fails, Run throws before
    // the move, so the previous config.json stays in place.
    await File.WriteAllBytesAsync(temporary, bytes);
    Run(binary, $"check -c \"{temporary}\"", true);
    File.Move(temporary, target, true);
    Console.WriteLine("配置验证成功。当前模式：" + (mode == "global" ? "全局代理" : "智能加速") + "。按 Ctrl+C 停止。");
    // This blocks until sing-box exits, and its exit code is ignored.
    Run(binary, $"run -c \"{target}\"", false);
}
catch (Exception error)
{
    Console.Error.WriteLine("启动失败：" + error.Message);
    await FetchProductNoticeAsync(true);
    Environment.ExitCode = 1;
}

// Uses its own client with a 5-second timeout. A normal notice is shown only when "active" is
// true. In emergency mode it is shown regardless and reads "emergency_zh" instead of "message_zh".
static async Task FetchProductNoticeAsync(bool emergency = false)
{
    try
    {
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("SelreRex/1.1");
        using var document = JsonDocument.Parse(await client.GetStringAsync("https://status.example/.well-known/service-notices.json"));
        var notice = document.RootElement.GetProperty("alretor");
        if (!(notice.TryGetProperty("active", out var active) && active.GetBoolean()) && !emergency) return;
        var key = emergency ? "emergency_zh" : "message_zh";
        var message = notice.TryGetProperty(key, out var text) ? text.GetString() : null;
        var site = notice.TryGetProperty("website", out var website) ? website.GetString() : "https://portal.example";
        Console.Error.WriteLine("\n【备用公告】" + (string.IsNullOrWhiteSpace(message) ? "请查看最新服务状态。" : message));
        Console.Error.WriteLine("最新地址：" + site);
    }
    catch
    {
        // Any failure, such as a network error, invalid JSON or a missing "alretor" property, is
        // swallowed. Only emergency mode prints a fallback status page.
        if (emergency) Console.Error.WriteLine("备用状态页：https://status.example/service-status.html");
    }
}

// Reads keys without echo. Backspace removes the last character and does nothing when the buffer
// is empty, control characters are dropped, and Enter prints a newline and returns the text.
static string ReadPassword()
{
    var chars = new List<char>();
    while (true)
    {
        var key = Console.ReadKey(true);
        if (key.Key == ConsoleKey.Enter) { Console.WriteLine(); return new string(chars.ToArray()); }
        if (key.Key == ConsoleKey.Backspace && chars.Count > 0) chars.RemoveAt(chars.Count - 1);
        else if (!char.IsControl(key.KeyChar)) chars.Add(key.KeyChar);
    }
}

// The embedded core is written only when the binary is missing or its size differs from the
// resource. It is copied to a temporary file and then moved over the target.
static string ExtractCore(string directory)
{
    var core = Path.Combine(directory, "core");
    var binary = Path.Combine(core, OperatingSystem.IsWindows() ? "sing-box.exe" : "sing-box");
    using var source = Assembly.GetExecutingAssembly().GetManifestResourceStream("alretor.core") ?? throw new Exception("客户端内置核心缺失，请重新下载安装包。");
    if (!File.Exists(binary) || new FileInfo(binary).Length != source.Length)
    {
        Directory.CreateDirectory(core);
        var temporary = binary + ".tmp";
        using (var output = File.Create(temporary)) source.CopyTo(output);
        File.Move(temporary, binary, true);
    }
    // The owner's execute bit is set on every call, even when nothing was extracted.
    if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(binary, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    return binary;
}

// The child process shares this console because shell execute is off and no streams are
// redirected. Its exit code matters only when requireSuccess is true.
static void Run(string file, string arguments, bool requireSuccess)
{
    var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false };
    using var process = Process.Start(info) ?? throw new Exception("无法启动 sing-box");
    process.WaitForExit();
    if (requireSuccess && process.ExitCode != 0) throw new Exception("配置未通过 sing-box 校验");
}

/// <summary>
/// Property names match the lowercase JSON keys; only token is read.
/// </summary>
internal sealed record Auth(string token, int expires_in, bool remembered, string subscription_url);
internal sealed record AccountInfo(string email, string plan_name, [property: JsonPropertyName("ends_at")] long EndsAt, bool active);
