/*
 * Drives MainWindow on Avalonia's headless platform, finding controls by text, type or layout and
 * raising clicks directly. Start opens a window and waits until the startup and account-loading
 * views are gone. SignIn then submits the form, and Connected clicks connect and waits for a given
 * status line. Each test first sets the portal's state, then checks what the window shows, the
 * files in the home's data folder and whether a core process runs. Windows are closed after each
 * step, and closing is expected to stop a running core.
 */
using System.Net;
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;

namespace SelreRex.Tests;

/// <summary>The desktop client's jobs, through MainWindow as App opens it.</summary>
public class DesktopTests : HomeTest
{
    /// <summary>
    /// Status expected once a connection runs on the automatic line without the speed line.
    /// </summary>
    private const string Paid = "● 已连接 · 自动选择";

    private static IEnumerable<T> All<T>(Window window) => window.GetLogicalDescendants().OfType<T>();
    /// <summary>
    /// A text counts only if it and every ancestor are visible, so hidden views holding the same
    /// text do not match.
    /// </summary>
    private static bool Shows(Window window, string text) => All<TextBlock>(window).Any(t => t.Text == text && t.IsEffectivelyVisible);
    /// <summary>
    /// The status line is the only text starting with the dot marker; First throws if there is
    /// none.
    /// </summary>
    private static string Status(Window window) => All<TextBlock>(window).First(t => t.Text?.StartsWith("● ") == true).Text!;
    /// <summary>
    /// Found by its refresh note, so it matches whatever state prefix the caption has.
    /// </summary>
    private static string SpeedText(Window window) => All<TextBlock>(window).First(t => t.Text?.Contains("每 30 秒自动刷新") == true).Text!;
    private static Button Button(Window window, string text) => All<Button>(window).First(b => b.Content as string == text);
    /// <summary>
    /// The connect button's caption changes, so it is found by its 50-unit minimum height, which
    /// the tests assume no other button has.
    /// </summary>
    private static Button Connect(Window window) => All<Button>(window).First(b => b.MinHeight == 50);
    /// <summary>
    /// Mode chips hold their title in a nested TextBlock, so a button matches when any of its
    /// descendant texts equals the title.
    /// </summary>
    private static Button Chip(Window window, string title) =>
        All<Button>(window).First(b => b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == title));
    /// <summary>
    /// Line ids are the items' Tag values in display order; Single throws if the window has more
    /// than one combo box.
    /// </summary>
    private static IEnumerable<object?> Lines(Window window) => All<ComboBox>(window).Single().Items.Cast<ComboBoxItem>().Select(i => i.Tag);
    /// <summary>
    /// Raises the click event directly instead of simulating pointer input.
    /// </summary>
    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));

    /// <summary>
    /// The form's error line is the sibling right after the remember check box in the same panel,
    /// and the tests depend on that order.
    /// </summary>
    private static TextBlock FormError(Window window)
    {
        var remember = All<CheckBox>(window).Single();
        var form = (Panel)remember.Parent!;
        return (TextBlock)form.Children[form.Children.IndexOf(remember) + 1];
    }

    private async Task<Window> Start()
    {
        var window = new MainWindow();
        window.Show();
        // Waits out both busy views, so the returned window shows either the sign-in form or the
        // main view.
        await Until(() => !Shows(window, "正在启动…") && !Shows(window, "正在读取账户…"));
        return window;
    }

    private static async Task Submit(Window window, string password = "demo-pass", bool remember = true)
    {
        // Relies on the account field coming before the password field in the logical tree.
        var fields = All<TextBox>(window).ToList();
        fields[0].Text = "demo";
        fields[1].Text = password;
        All<CheckBox>(window).Single().IsChecked = remember;
        Click(Button(window, "登 录"));
        // Either the main view or a sign-in button with its idle caption ends the wait, so both
        // success and failure return.
        await Until(() => Shows(window, "连接模式") || All<Button>(window).Any(b => b.Content as string == "登 录"));
    }

    private async Task<Window> SignIn(bool remember = true)
    {
        var window = await Start();
        await Submit(window, remember: remember);
        return window;
    }

    private static async Task Connected(Window window, string status = Paid)
    {
        Click(Connect(window));
        // Allows 30 seconds, more than the default, for the config to be fetched and checked and
        // the core started.
        await Until(() => Status(window) == status, 30);
    }

    [AvaloniaFact]
    public async Task Start_shows_the_busy_view_then_the_notice_only_while_it_is_active()
    {
        await Portal.Set(new { notice = new { active = true, message_zh = "测试公告" } });
        Window window = new MainWindow();
        // Checked before Show: the startup text must already be present once the window is
        // constructed.
        Assert.Contains(All<TextBlock>(window), t => t.Text == "正在启动…");
        window.Show();
        await Until(() => Shows(window, "【公告】测试公告"));
        window.Close();

        await Portal.Set(new { notice = new { active = false, message_zh = "测试公告" } });
        window = await Start();
        // A fixed pause gives a late notice time to appear before asserting that it never does.
        await Task.Delay(1000);
        Assert.DoesNotContain(All<TextBlock>(window), t => t.Text?.StartsWith("【公告】") == true && t.IsEffectivelyVisible);
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_saved_session_opens_the_main_view_and_is_dropped_only_when_rejected()
    {
        await SaveSession(await Portal.Login());
        var window = await Start();
        Assert.True(Shows(window, "标准月付"));
        window.Close();

        // Sends new HttpClients through a local port where nothing is expected to answer, so the
        // session check fails on the network; the finally restores the proxy so later steps reach
        // the portal.
        var proxy = HttpClient.DefaultProxy;
        HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:9");
        try { window = await Start(); }
        finally { HttpClient.DefaultProxy = proxy; }
        Assert.True(Shows(window, "登录账户"));
        Assert.True(FormError(window).IsVisible);
        // A network failure shows the form with an error but keeps the token, unlike the rejection
        // below.
        Assert.True(File.Exists(Path("session.token")));
        window.Close();

        await SaveSession("rejected");
        window = await Start();
        Assert.True(Shows(window, "登录账户"));
        Assert.False(File.Exists(Path("session.token")));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Sign_in_checks_the_fields_and_saves_the_token_only_when_remembered()
    {
        var window = await Start();
        Assert.True(Shows(window, "登录账户"));
        Click(Button(window, "登 录"));
        Assert.Equal("请输入账户和密码。", FormError(window).Text);
        await Submit(window, "wrong-pass");
        Assert.Equal("账户或密码不正确。", FormError(window).Text);
        await Submit(window, remember: false);
        Assert.True(Shows(window, "标准月付"));
        // With no paid plan the end time is 0, so the view shows the Unix epoch in local time.
        Assert.True(Shows(window, "有效期至 " + DateTimeOffset.FromUnixTimeSeconds(0).ToLocalTime().ToString("yyyy-MM-dd HH:mm")));
        Assert.False(File.Exists(Path("session.token")));
        window.Close();

        window = await SignIn();
        // The token saved with remember on must be readable and writable by its owner only.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(Path("session.token")));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Without_an_active_plan_connect_is_disabled_with_the_plan_text()
    {
        var window = await SignIn();
        // An end time of 0 counts as no subscription; a past end time, below, counts as expired.
        Assert.Equal("● 当前没有有效订阅，请联系客服开通或续费。", Status(window));
        Assert.False(Connect(window).IsEnabled);
        Assert.Equal("请联系客服开通或续费", Connect(window).Content);
        window.Close();

        await Portal.Plan(Portal.Days(-1));
        window = await Start();
        Assert.Equal("● 订阅已到期，请联系续费。", Status(window));
        window.Close();
    }

    [AvaloniaFact]
    public async Task The_chosen_mode_is_styled_saved_and_restored()
    {
        var window = await SignIn();
        Click(Chip(window, "全局代理"));
        // The selected chip gets white text and the other does not.
        Assert.Equal(Brushes.White, Chip(window, "全局代理").Foreground);
        Assert.NotEqual(Brushes.White, Chip(window, "智能加速").Foreground);
        Assert.Equal("global", File.ReadAllText(Path("mode.txt")));
        window.Close();

        window = await Start();
        Assert.Equal(Brushes.White, Chip(window, "全局代理").Foreground);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Lines_come_from_the_service_without_the_speed_node_or_from_the_offline_list()
    {
        var window = await SignIn();
        // The service's speed node is left out and auto comes first.
        Assert.Equal(["auto", "hk", "jp"], Lines(window));
        All<ComboBox>(window).Single().SelectedIndex = 1;
        // Picking index 1 saves that line's tag, which the next start restores.
        Assert.Equal("hk", File.ReadAllText(Path("route.txt")));
        window.Close();

        window = await Start();
        Assert.Equal(1, All<ComboBox>(window).Single().SelectedIndex);
        window.Close();

        // With the nodes endpoint down, only the offline auto line remains and the label says so.
        await Portal.Set(new { outage = new[] { "/api/v1/nodes" } });
        window = await Start();
        Assert.True(Shows(window, "线路（后台暂不可达，显示备用线路）"));
        Assert.Equal(["auto"], Lines(window));
        window.Close();
    }

    [AvaloniaFact]
    public async Task The_speed_line_needs_a_balance_and_then_asks_for_the_speed_config()
    {
        await Portal.Plan(Portal.Days(30));
        var window = await SignIn();
        Assert.StartsWith("已关闭 · 高速流量不足", SpeedText(window));
        var speed = All<ToggleSwitch>(window).Single();
        // Turning the switch on without a balance is undone at once and explained in the status
        // line.
        speed.IsChecked = true;
        Assert.False(speed.IsChecked);
        Assert.Equal("● 高速流量不足，请先在网站充值；本次不会建立连接。", Status(window));
        window.Close();

        // 1610612736 bytes is 1.5 × 1073741824, shown as 1.50 GiB.
        await Portal.Plan(Portal.Days(30), 1610612736);
        window = await Start();
        Assert.StartsWith("已关闭 · 剩余 1.50 GiB", SpeedText(window));
        All<ToggleSwitch>(window).Single().IsChecked = true;
        Assert.Equal("on", File.ReadAllText(Path("speed.txt")));
        await Connected(window, "● 已连接 · ⚡ 高速线路");
        // The config fetched for the speed line must name the speed node.
        Assert.Contains("speed.node.example", File.ReadAllText(Path("config.json")));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Connect_runs_the_checked_config_in_the_core_for_a_paid_plan_only()
    {
        await Portal.Plan(Portal.Days(30));
        var window = await SignIn();
        // The plan lapses after sign-in, so connect must re-check it and refuse without writing a
        // config.
        await Portal.Plan(0);
        Click(Connect(window));
        await Until(() => Status(window) == "● 当前没有有效订阅，请联系客服开通或续费。");
        Assert.False(File.Exists(Path("config.json")));
        window.Close();

        await Portal.Plan(Portal.Days(30));
        window = await Start();
        await Connected(window);
        Assert.Equal("断 开", Connect(window).Content);
        Assert.True(CoreRunning());
        // The smart-mode config carries a geoip-cn entry, and the core's log records its start.
        Assert.Contains("geoip-cn", File.ReadAllText(Path("config.json")));
        Assert.Contains("sing-box started", File.ReadAllText(Path("singbox.log")));
        Assert.True(File.Exists(Path("core/sing-box")));
        window.Close();
        // Checked at once, not polled: closing the window must have stopped the core already.
        Assert.False(CoreRunning());
    }

    [AvaloniaFact]
    public async Task Disconnect_stops_the_core_and_unlocks_what_connect_locked()
    {
        await Portal.Plan(Portal.Days(30), 1610612736);
        var window = await SignIn();
        await Connected(window);
        // Chips are locked while connected, so this click must not write a mode file.
        Click(Chip(window, "全局代理"));
        Assert.False(File.Exists(Path("mode.txt")));
        Click(Connect(window));
        // The status changes at once on disconnect, while the core's exit is polled below.
        Assert.Equal("● 未连接", Status(window));
        Assert.True(Chip(window, "全局代理").IsEnabled);
        Assert.True(All<ComboBox>(window).Single().IsEnabled);
        Assert.True(All<ToggleSwitch>(window).Single().IsEnabled);
        await Until(() => !CoreRunning());
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_core_that_exits_by_itself_shows_the_reason_from_its_log()
    {
        await Portal.Plan(Portal.Days(30));
        var window = await SignIn();
        await Connected(window);
        await Until(() => File.ReadAllText(Path("singbox.log")).Contains("sing-box started"));
        // A fatal line is appended before the kill, so the status must quote the log's last
        // reason.
        File.AppendAllText(Path("singbox.log"), "FATAL[0042] start service: tun device lost\n");
        // Single also asserts that exactly one core belongs to this home.
        Cores().Single().Kill();
        await Until(() => Status(window) == "● 核心启动失败：FATAL[0042] start service: tun device lost");
        Assert.Equal("连 接", Connect(window).Content);
        window.Close();
    }

    [AvaloniaFact]
    public async Task The_account_meter_stops_the_core_when_the_balance_or_the_plan_runs_out()
    {
        await Portal.Plan(Portal.Days(30), 1610612736);
        var window = await SignIn();
        // Reads the private account timer by reflection to check its 30-second period, then
        // shortens it to 200 ms so a meter tick comes soon.
        var meter = (DispatcherTimer)typeof(MainWindow).GetField("_accountTimer", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(window)!;
        Assert.Equal(TimeSpan.FromSeconds(30), meter.Interval);
        meter.Interval = TimeSpan.FromMilliseconds(200);
        All<ToggleSwitch>(window).Single().IsChecked = true;
        await Connected(window, "● 已连接 · ⚡ 高速线路");

        // Dropping the balance to zero mid-connection must stop the core and reset the switch
        // caption.
        await Portal.Plan(Portal.Days(30));
        await Until(() => Status(window) == "● 高速流量已用完，连接已停止，请充值后重试。");
        Assert.StartsWith("已关闭 · 高速流量不足", SpeedText(window));
        await Until(() => !CoreRunning());

        // Reconnects on the plain line, then ends the plan entirely, which must also stop the
        // core.
        await Connected(window);
        await Portal.Plan(0);
        await Until(() => Status(window) == "● 当前没有有效订阅，请联系客服开通或续费。");
        await Until(() => !CoreRunning());
        window.Close();
    }

    [AvaloniaFact]
    public async Task Update_checks_the_version_then_downloads_verifies_and_hands_on_the_package()
    {
        // A portal version of 1.3.2 is expected to count as current.
        await Portal.Set(new { update = new { version = "1.3.2", notes = "-" } });
        var window = await SignIn();
        Click(Button(window, "检查更新"));
        await Until(() => Shows(window, "当前已是最新版本 1.3.2"));
        window.Close();

        await Portal.Set(new { update = new { version = "1.4.0", notes = "修复断线" } });
        window = await Start();
        await Until(() => All<TextBlock>(window).Any(t => t.Text?.StartsWith("发现新版本 1.4.0") == true));
        Click(Button(window, "更新到 1.4.0"));
        await Until(() => All<Button>(window).Any(b => b.Content as string == "已打开安装包"));
        // The package saved under the user's Downloads must match the portal's copy byte for byte.
        Assert.Equal(File.ReadAllBytes(Path("updates/AlreTor-Connect-1.4.0.deb")),
                     File.ReadAllBytes(System.IO.Path.Combine(Home, "Downloads/AlreTor-Connect-1.4.0.deb")));

        // With the package download down, a retry from the finished button must report a failure.
        await Portal.Set(new { update = new { version = "1.4.0", notes = "修复断线" }, outage = new[] { "/downloads/AlreTor-Connect-1.4.0-linux.deb" } });
        Click(Button(window, "已打开安装包"));
        await Until(() => All<TextBlock>(window).Any(t => t.Text?.StartsWith("更新失败：") == true));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Logout_stops_the_core_and_forgets_the_session()
    {
        await Portal.Plan(Portal.Days(30));
        var window = await SignIn();
        await Connected(window);
        // The sign-in form must show at once; the core's stop is polled after.
        Click(Button(window, "退出登录"));
        Assert.True(Shows(window, "登录账户"));
        Assert.False(File.Exists(Path("session.token")));
        await Until(() => !CoreRunning());
        window.Close();

        // A fresh start must land on the sign-in form, since the token is gone.
        window = await Start();
        Assert.True(Shows(window, "登录账户"));
        window.Close();
    }
}
