/*
 * Drives the console client as a separate dotnet process under this test's HOME. Each test types
 * answers and checks what the client prints, the files it leaves in the home's data folder, and
 * its exit code. Cli starts one run and reads stdout and stderr in the background, so a test can
 * wait for a prompt before typing. Exit closes stdin, waits for the process and both readers, and
 * returns the code. Runs that need a real terminal for the password, remember and Ctrl+C steps go
 * through script; the others only pipe input.
 */
using System.Diagnostics;
using System.Text;

namespace SelreRex.Tests;

/// <summary>The console client's jobs, run as the built program with this test's HOME.</summary>
public class ConsoleTests : HomeTest
{
    /// <summary>One run of the console client; on a pseudo-terminal (through script) where keys are typed.</summary>
    private sealed class Cli
    {
        private readonly Process _process;
        /// <summary>
        /// Each builder is guarded by its own lock, because Collect appends from a background task
        /// while tests read Output and Errors.
        /// </summary>
        private readonly StringBuilder _output = new(), _errors = new();
        /// <summary>
        /// Completes when both streams reach end of file; Exit awaits it so the captured text is
        /// complete.
        /// </summary>
        private readonly Task _reading;

        public Cli(string home, bool terminal)
        {
            var program = System.IO.Path.Combine(AppContext.BaseDirectory, "AlreTor.Cli.dll");
            // script with -q stays quiet, -e returns the child's exit code, -f flushes output at
            // once and -c runs the command, so the client sees a pseudo-terminal; the typescript
            // goes to /dev/null.
            var info = terminal
                ? new ProcessStartInfo("script", ["-qefc", $"dotnet \"{program}\"", "/dev/null"])
                : new ProcessStartInfo("dotnet", [program]);
            // Input is redirected in both modes; under script, written keys reach the client
            // through the pseudo-terminal.
            info.RedirectStandardInput = info.RedirectStandardOutput = info.RedirectStandardError = true;
            // Set per process, so every file the client writes lands inside this test's temporary
            // home.
            info.Environment["HOME"] = home;
            _process = Process.Start(info)!;
            // Both streams are drained from the start, so the client never stalls on a full pipe.
            _reading = Task.WhenAll(Collect(_process.StandardOutput, _output), Collect(_process.StandardError, _errors));
        }

        public string Output { get { lock (_output) return _output.ToString(); } }
        public string Errors { get { lock (_errors) return _errors.ToString(); } }

        /// <summary>
        /// Appends chunks as they arrive until ReadAsync returns 0 at end of stream, so Until
        /// checks can see partial output while the client still runs.
        /// </summary>
        private static async Task Collect(StreamReader reader, StringBuilder into)
        {
            var buffer = new char[4096];
            for (int read; (read = await reader.ReadAsync(buffer)) > 0;)
                lock (into) into.Append(buffer, 0, read);
        }

        /// <summary>
        /// The whole output so far is searched, so a prompt printed earlier still matches, and an
        /// empty prompt matches at once.
        /// </summary>
        public async Task Type(string prompt, string keys)
        {
            await Until(() => Output.Contains(prompt));
            await _process.StandardInput.WriteAsync(keys);
            await _process.StandardInput.FlushAsync();
        }

        /// <summary>
        /// Closing stdin after the optional input gives the client end of file on any later read,
        /// so a run that asks more questions ends instead of waiting.
        /// </summary>
        public async Task<int> Exit(string input = "")
        {
            if (input.Length > 0) await _process.StandardInput.WriteAsync(input);
            _process.StandardInput.Close();
            // Throws if the client has not exited within 30 seconds.
            await _process.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token);
            // Awaited after exit, so Output and Errors hold everything the client wrote.
            await _reading;
            return _process.ExitCode;
        }
    }

    /// <summary>
    /// A piped run that answers with the input and finishes; the out parameter hands the captured
    /// output to the test.
    /// </summary>
    private Task<int> Run(out Cli cli, string input = "")
    {
        cli = new Cli(Home, terminal: false);
        return cli.Exit(input);
    }

    [Fact]
    public async Task Start_prints_the_banner_and_the_notice_only_while_it_is_active()
    {
        await Portal.Set(new { notice = new { active = true, message_zh = "测试公告", website = "https://mirror.portal.example" } });
        await Run(out var cli);
        Assert.StartsWith("AlreTor Connect 1.0 - 回到祖国\n", cli.Output);
        Assert.StartsWith("\n【备用公告】测试公告\n最新地址：https://mirror.portal.example\n", cli.Errors);

        // With the notice inactive and stdin closed with nothing typed, sign-in cannot go on, so
        // stderr must start with the failure text and not with a notice.
        await Portal.Set(new { notice = new { active = false, message_zh = "测试公告" } });
        await Run(out cli);
        Assert.StartsWith("启动失败：", cli.Errors);
    }

    [Fact]
    public async Task A_saved_session_is_restored_with_its_plan_or_deleted_when_rejected()
    {
        // A plan that ended a day ago is still reported, with its end converted to local time.
        var ends = Portal.Days(-1);
        await Portal.Plan(ends);
        await SaveSession(await Portal.Login());
        await Run(out var cli);
        var local = DateTimeOffset.FromUnixTimeSeconds(ends).ToLocalTime().ToString("yyyy-MM-dd HH:mm");
        Assert.Contains($"已恢复保存的登录状态。\n当前套餐：标准月付 · 有效期：{local}（本机时间）\n", cli.Output);

        // A token the portal rejects makes the client delete the file and ask for the account
        // instead.
        await SaveSession("rejected");
        await Run(out cli);
        Assert.False(File.Exists(Path("session.token")));
        Assert.Contains("账户或邮箱: ", cli.Output);
    }

    [Fact]
    public async Task Sign_in_reads_the_password_unseen_and_keeps_the_token_unless_told_no()
    {
        // Enter alone takes the default and keeps the token; n then Enter declines it.
        foreach (var (remember, kept) in new[] { ("\r", true), ("n\r", false) })
        {
            var cli = new Cli(Home, terminal: true);
            await cli.Type("账户或邮箱: ", "demo\r");
            // \x7f is a backspace that erases the trailing X, so the sent password is demo-pass;
            // the check below proves none of it was echoed.
            await cli.Type("密码: ", "demo-passX\x7f\r");
            await cli.Type("保存登录状态 30 天？[Y/n]: ", remember);
            // The account has no paid plan here, and the run is expected to end with code 1.
            await cli.Type("选择 [1/2", "\r");
            Assert.Equal(1, await cli.Exit());
            Assert.Contains("当前套餐：标准月付", cli.Output);
            Assert.DoesNotContain("demo-pass", cli.Output);
            Assert.Equal(kept, File.Exists(Path("session.token")));
            // A kept token must be readable and writable by its owner only.
            if (kept) Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(Path("session.token")));
            // Removed so the next round starts without a session.
            File.Delete(Path("session.token"));
        }

        var wrong = new Cli(Home, terminal: true);
        await wrong.Type("账户或邮箱: ", "demo\r");
        await wrong.Type("密码: ", "wrong-pass\r");
        await wrong.Type("[Y/n]: ", "\r");
        Assert.Equal(1, await wrong.Exit());
        Assert.Contains("启动失败：登录失败（HTTP 401）", wrong.Output);
    }

    [Fact]
    public async Task The_mode_answer_is_saved_and_enter_keeps_only_a_saved_global()
    {
        await SaveSession(await Portal.Login());
        await File.WriteAllTextAsync(Path("mode.txt"), "weird");
        // Rounds run in order, and each reads the file the last one left: Enter after an unknown
        // value gives smart, 2 gives global, Enter then keeps global, and 1 returns to smart.
        foreach (var (answer, saved) in new[] { ("\n", "smart"), ("2\n", "global"), ("\n", "global"), ("1\n", "smart") })
        {
            await Run(out _, answer);
            Assert.Equal(saved, File.ReadAllText(Path("mode.txt")));
        }
    }

    [Fact]
    public async Task A_paid_plan_gets_a_checked_config_and_runs_the_core_until_ctrl_c()
    {
        await Portal.Plan(Portal.Days(30));
        await SaveSession(await Portal.Login());
        foreach (var stale in new[] { false, true })
        {
            // The second round plants a core that just exits 1, yet the run must still start, so
            // the client has to put the real core back.
            if (stale) File.WriteAllText(Path("core/sing-box"), "#!/bin/sh\nexit 1\n");
            var cli = new Cli(Home, terminal: true);
            await cli.Type("选择 [1/2", "2\r");
            await Until(() => cli.Output.Contains("sing-box started"));
            Assert.Contains("配置验证成功。当前模式：全局代理。按 Ctrl+C 停止。", cli.Output);
            Assert.Contains("\"final\": \"proxy\"", File.ReadAllText(Path("config.json")));
            // The temporary config must be gone once the checked config is in place.
            Assert.False(File.Exists(Path("config.json.tmp")));
            Assert.True(CoreRunning());
            // Ctrl+C typed on the pseudo-terminal must stop the core as well as the client.
            await cli.Type("", "\x03");
            await cli.Exit();
            // Waits rather than asserting, giving the core time to exit after the client.
            await Until(() => !CoreRunning());
        }
    }

    [Fact]
    public async Task A_failed_start_prints_the_reason_then_the_emergency_notice_and_exits_1()
    {
        await SaveSession(await Portal.Login());
        // After a 403 failure, stderr must end with the emergency text even though the notice is
        // inactive.
        await Portal.Set(new { notice = new { active = false, emergency_zh = "紧急通知" } });
        Assert.Equal(1, await Run(out var cli, "\n"));
        Assert.EndsWith("启动失败：Response status code does not indicate success: 403 (Forbidden).\n\n【备用公告】紧急通知\n最新地址：https://portal.example\n", cli.Errors);

        // With the notices endpoint down, the client points to the status page instead.
        await Portal.Set(new { outage = new[] { "/.well-known/service-notices.json" } });
        Assert.Equal(1, await Run(out cli, "\n"));
        Assert.EndsWith("备用状态页：https://status.example/service-status.html\n", cli.Errors);
    }
}
