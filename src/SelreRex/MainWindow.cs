/*
 * Avalonia window that signs a user into a subscription API, shows the plan, connection mode,
 * route and high-speed quota, and starts or stops a bundled proxy core with a config fetched from
 * the server. The constructor reads saved preferences from a folder in the user profile. InitAsync
 * then shows either the login card or AfterLoginAsync, which loads the account and node list
 * before ShowMain builds the main card. ConnectAsync rechecks the account, downloads and checks a
 * config, extracts the embedded core against its hash and launches it; StopCore and the process
 * Exited handler undo that. A 30-second timer refreshes the account and can switch off the speed
 * route or disconnect, while update checks and downloads report through controls that ShowMain
 * creates.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace SelreRex;

internal class MainWindow : Window
{
    /// <summary>
    /// Shared client for every API call; its default Authorization header carries the bearer token,
    /// set after login or from the saved session and cleared on rejection or logout.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Per-user folder that holds the session token, the mode, route and speed preferences, the
    /// core binary, config.json, the core log and downloaded updates.
    /// </summary>
    private readonly string _dir;
    private readonly string _sessionFile;
    private readonly string _modeFile;
    private readonly string _routeFile;
    private readonly string _speedFile;
    /// <summary>
    /// An empty token means no one is signed in; RefreshAccountMeterAsync returns early while it is
    /// empty.
    /// </summary>
    private string _token = "";
    private AccountInfo? _account;
    private List<NodeItem> _nodes = [];
    /// <summary>
    /// Chooses the route label in ShowMain: a plain label for a server list, a warning label for
    /// the offline fallback list.
    /// </summary>
    private bool _nodesFromServer;
    /// <summary>
    /// The running core. StopCore clears this before stopping the process, so the Exited handler,
    /// which compares against it, ignores exits this code caused.
    /// </summary>
    private Process? _core;
    private bool _connected;
    private bool _speedEnabled;
    /// <summary>
    /// Mode is smart or global and route is a node code; both are saved to files and sent as query
    /// values when fetching a config.
    /// </summary>
    private string _mode = "smart";
    private string _route = "auto";
    private string _logPath = "";
    /// <summary>
    /// Set by the core Exited handler and shown once by the next ShowMain, which then clears it.
    /// </summary>
    private string? _pendingError;
    /// <summary>
    /// Set by CheckUpdateAsync only when the server version is newer than the running assembly;
    /// null otherwise.
    /// </summary>
    private ClientUpdateInfo? _availableUpdate;
    private Button? _updateButton;
    private TextBlock? _updateStatus;
    /// <summary>
    /// Guards CheckUpdateAsync so a startup check and a user click cannot run at the same time.
    /// </summary>
    private bool _checkingUpdate;
    private readonly ContentControl _host = new() { Margin = new Thickness(0) };
    private readonly DispatcherTimer _accountTimer;
    /// <summary>
    /// Remembers whether the previous ApplyMembershipStatus saw an inactive account, so the connect
    /// button and status are restored only on the change from inactive to active.
    /// </summary>
    private bool _membershipBlocked;
    /// <summary>
    /// These control references point into the most recent main card; they stay null until ShowMain
    /// first runs.
    /// </summary>
    private TextBlock? _speedBalanceText;
    private TextBlock? _mainStatus;
    private ToggleSwitch? _speedSwitch;
    private Button? _connectButton;
    /// <summary>
    /// Lets code outside ShowMain unlock the mode chips and route box that a connect attempt
    /// locked.
    /// </summary>
    private Action<bool>? _setModeEnabled;
    private readonly Border _noticeBar;
    private readonly TextBlock _notice = new();

    /// <summary>
    /// Builds a new brush on each call; Color.Parse throws on a string that is not a valid color.
    /// </summary>
    private static IBrush B(string hex) => new SolidColorBrush(Color.Parse(hex));

    public MainWindow()
    {
        // Base address and a 30-second timeout shared by the account, login, nodes, config,
        // update-check and update-download requests.
        _http = new()
        {
            BaseAddress = new("https://portal.example"),
            Timeout = TimeSpan.FromSeconds(30),
        };
        // Sends the app version in the User-Agent, for example SelreRex/1.4.2.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("SelreRex/" + CurrentVersion());
        // Every file path below sits in this one folder, so WriteFile and EnsureCore create it
        // before writing.
        _dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".alretor");
        _sessionFile = Path.Combine(_dir, "session.token");
        _modeFile = Path.Combine(_dir, "mode.txt");
        _routeFile = Path.Combine(_dir, "route.txt");
        _speedFile = Path.Combine(_dir, "speed.txt");
        _accountTimer = new() { Interval = TimeSpan.FromSeconds(30) };
        // DispatcherTimer ticks on the UI thread, so the refresh can touch controls directly; the
        // refresh swallows its own errors, which keeps this async handler from throwing.
        _accountTimer.Tick += async (_, _) => await RefreshAccountMeterAsync();
        Title = "AlreTor Connect";
        try
        {
            // The window icon is optional: a missing resource or a failure to load it leaves the
            // default icon.
            using var logo = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.ico");
            if (logo != null) Icon = new(logo);
        }
        catch { }
        Width = 440;
        Height = 680;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = B(Brand.Bg);
        _mode = ReadFile(_modeFile, "smart");
        _route = ReadFile(_routeFile, "auto");
        // Only the exact trimmed text on turns the speed route on; a missing or unreadable file
        // means off.
        _speedEnabled = ReadFile(_speedFile, "off") == "on";
        // Hidden until LoadNoticeAsync posts a notice text into it.
        _noticeBar = new Border
        {
            Background = B("#fff4cf"),
            BorderBrush = B("#d4bd6b"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(18, 10),
            IsVisible = false,
            Child = _notice,
        };
        _notice.TextWrapping = TextWrapping.Wrap;
        _notice.FontSize = 12.5;
        _notice.Foreground = B("#6b5a1e");

        // Header and notice bar dock to the top and the last child, the scroll viewer, fills the
        // remaining height.
        var layout = new DockPanel();
        var header = BuildHeader();
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(_noticeBar, Dock.Top);
        layout.Children.Add(header);
        layout.Children.Add(_noticeBar);
        // The main view is taller than the fixed window, so it scrolls to reach update and logout.
        layout.Children.Add(new ScrollViewer { Content = _host });
        Content = layout;
        // Placeholder card until InitAsync replaces it with the login or main view.
        _host.Content = BuildBusyView("正在启动…");
        // Startup work waits for the window to open, so every view change happens after the window
        // exists.
        Opened += async (_, _) => await InitAsync();
        // Stops the refresh timer and reaps the core synchronously, which can block closing for up
        // to about four seconds while the core shuts down.
        Closing += (_, _) =>
        {
            _accountTimer.Stop();
            StopCore(wait: true);
        };
    }

    /// <summary>
    /// Fixed banner built once in the constructor; it never changes with login state.
    /// </summary>
    private Control BuildHeader()
    {
        var mark = new Border
        {
            Width = 42,
            Height = 42,
            CornerRadius = new CornerRadius(21),
            BorderBrush = B(Brand.Mark),
            BorderThickness = new Thickness(2),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = "精",
                Foreground = B(Brand.Mark),
                FontSize = 20,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        var labels = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 1 };
        labels.Children.Add(new TextBlock { Text = "精日机场", Foreground = Brushes.White, FontSize = 17, FontWeight = FontWeight.Bold });
        labels.Children.Add(new TextBlock { Text = "回到祖国 · ALRETOR PASSAGE", Foreground = B("#9fb0c6"), FontSize = 10, FontWeight = FontWeight.SemiBold });
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Margin = new Thickness(22, 0) };
        row.Children.Add(mark);
        row.Children.Add(labels);
        return new Border { Background = B(Brand.HeaderBg), Height = 78, Child = row };
    }

    /// <summary>
    /// Wraps controls in a bordered card; every view put into _host is such a Border, which is how
    /// the core Exited handler tells a shown card from other content.
    /// </summary>
    private Control Card(params Control[] children)
    {
        var body = new StackPanel { Spacing = 16 };
        foreach (var child in children) body.Children.Add(child);
        return new Border
        {
            Background = B(Brand.Card),
            BorderBrush = B(Brand.Line),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(26),
            Margin = new Thickness(24, 26, 24, 24),
            Child = body,
        };
    }

    private Control BuildBusyView(string text) => Card(new TextBlock
    {
        Text = text,
        Foreground = B(Brand.Muted),
        FontSize = 14,
        HorizontalAlignment = HorizontalAlignment.Center,
        Margin = new Thickness(0, 40),
    });

    /// <summary>
    /// Starts the notice and update checks without waiting for them, then decides between the login
    /// form and the signed-in flow.
    /// </summary>
    private async Task InitAsync()
    {
        // Both calls catch their own exceptions, so discarding the tasks does not leave unobserved
        // failures.
        _ = LoadNoticeAsync(emergency: false);
        _ = CheckUpdateAsync(byUser: false);
        try
        {
            // A missing or unreadable session file yields an empty token and goes straight to the
            // login form.
            _token = ReadFile(_sessionFile, "");
            // A saved token is verified with a live account call. A rejection (401 or 403) discards
            // it and deletes the file so the login form appears. Any other failure keeps the file
            // and reaches the catch below from AfterLoginAsync.
            if (_token.Length > 0)
            {
                _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _token);
                var check = await _http.GetAsync("/api/v1/account");
                if (check.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
                {
                    _token = "";
                    _http.DefaultRequestHeaders.Authorization = null;
                    TryDelete(_sessionFile);
                }
            }
            if (_token.Length == 0)
            {
                ShowLogin();
                return;
            }
            // Throws on network or parse failures, which the catch below turns into a login form
            // showing the message.
            await AfterLoginAsync();
        }
        catch (Exception ex)
        {
            // A network exception, or a failed status other than a rejection, shows the login form
            // with the error, but the saved token file is kept.
            ShowLogin(ex.Message);
        }
    }

    /// <summary>
    /// Rebuilds the login card from fresh controls on every call and stops the account timer so no
    /// refresh runs while signed out.
    /// </summary>
    private void ShowLogin(string error = "")
    {
        _accountTimer.Stop();
        var title = new TextBlock { Text = "登录账户", FontSize = 24, FontWeight = FontWeight.Bold, Foreground = B(Brand.Ink) };
        var hint = new TextBlock
        {
            Text = "使用网站账户登录，登录后自动获取专属配置。",
            FontSize = 12.5,
            Foreground = B(Brand.Muted),
            TextWrapping = TextWrapping.Wrap,
        };
        var email = new TextBox { Watermark = "账户或邮箱", FontSize = 14, MinHeight = 44 };
        var password = new TextBox { Watermark = "密码", PasswordChar = '●', FontSize = 14, MinHeight = 44 };
        // Checked by default; only when it is checked is the token written to the session file.
        var remember = new CheckBox { Content = "记住登录 30 天", IsChecked = true, Foreground = B(Brand.Ink) };
        var err = new TextBlock
        {
            Text = error,
            Foreground = B(Brand.Mark),
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
            IsVisible = error.Length > 0,
        };
        var login = PrimaryButton("登 录");
        login.Click += async (_, _) =>
        {
            var account = email.Text?.Trim() ?? "";
            var pass = password.Text ?? "";
            // Empty input stops here before any request is sent.
            if (account.Length == 0 || pass.Length == 0)
            {
                err.Text = "请输入账户和密码。";
                err.IsVisible = true;
                return;
            }
            // The button stays disabled while the request runs, so a second click cannot send a
            // second login.
            login.IsEnabled = false;
            login.Content = "登录中…";
            err.IsVisible = false;
            try
            {
                var response = await _http.PostAsJsonAsync("/api/v1/login", new
                {
                    email = account,
                    password = pass,
                    remember = remember.IsChecked == true
                });
                // 401 means wrong credentials; any other failed status becomes a message with its
                // code, for example HTTP 500.
                if (!response.IsSuccessStatusCode)
                    throw new Exception(response.StatusCode == System.Net.HttpStatusCode.Unauthorized
                        ? "账户或密码不正确。"
                        : $"登录失败（HTTP {(int)response.StatusCode}）");
                // An empty or null JSON body throws so the form shows an invalid-response message.
                var auth = await response.Content.ReadFromJsonAsync<Auth>()
                           ?? throw new Exception("登录响应无效。");
                _token = auth.token;
                // The header is set before AfterLoginAsync because its account and node calls need
                // the token.
                _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _token);
                // Without remember, the token lives only in memory and the next start shows the
                // login form.
                if (remember.IsChecked == true) WriteFile(_sessionFile, _token);
                await AfterLoginAsync();
            }
            catch (Exception ex)
            {
                err.Text = ex.Message;
                err.IsVisible = true;
                login.IsEnabled = true;
                login.Content = "登 录";
            }
        };
        _host.Content = Card(title, hint, email, password, remember, err, login);
    }

    /// <summary>
    /// Shows a busy card, loads the account and node list, builds the main card and only then
    /// starts the timer, so timer refreshes always find the main controls. Exceptions go to the
    /// caller.
    /// </summary>
    private async Task AfterLoginAsync()
    {
        _host.Content = BuildBusyView("正在读取账户…");
        _account = await _http.GetFromJsonAsync<AccountInfo>("/api/v1/account")
                   ?? throw new Exception("账户信息无效。");
        await LoadNodesAsync();
        ShowMain();
        _accountTimer.Start();
    }

    /// <summary>
    /// Returns the expired text when EndsAt is positive and not later than now, otherwise the
    /// no-subscription text; for example EndsAt 0 gives the no-subscription text.
    /// </summary>
    private string MembershipNotice() =>
        _account?.EndsAt > 0 && _account.EndsAt <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            ? "订阅已到期，请联系续费。"
            : "当前没有有效订阅，请联系客服开通或续费。";

    /// <summary>
    /// Brings the main card in line with the account's active flag. An inactive account stops a
    /// running core and unlocks the mode controls; _membershipBlocked is updated last so the active
    /// branch runs only right after a blocked state.
    /// </summary>
    private void ApplyMembershipStatus()
    {
        var active = _account?.active == true;
        if (!active && _connected)
        {
            StopCore();
            _connected = false;
            _setModeEnabled?.Invoke(true);
        }
        if (_connectButton != null)
        {
            // After the stop above, an inactive account always leaves _connected false, so this
            // disables the button whenever the account is inactive.
            _connectButton.IsEnabled = active || _connected;
            if (!active)
            {
                // Same expiry test as MembershipNotice, chosen for the button label.
                _connectButton.Content = _account?.EndsAt > 0 && _account.EndsAt <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                    ? "订阅已到期 / 请联系续费"
                    : "请联系客服开通或续费";
                _connectButton.Background = B(Brand.Mark);
            }
            else if (_membershipBlocked)
            {
                _connectButton.Content = "连 接";
                _connectButton.Background = B(Brand.Accent);
            }
        }
        if (_mainStatus != null)
        {
            if (!active)
            {
                _mainStatus.Text = "● " + MembershipNotice();
                _mainStatus.Foreground = B(Brand.Mark);
            }
            else if (_membershipBlocked)
            {
                _mainStatus.Text = "● 订阅已生效，可以重新连接。";
                _mainStatus.Foreground = B(Brand.Ok);
            }
        }
        _membershipBlocked = !active;
    }

    /// <summary>
    /// Timer work: first marks the account inactive locally once EndsAt has passed, so expiry
    /// blocks even when the network call fails. It then refetches the account and, when quota is
    /// gone while the speed route is on, turns speed off and disconnects.
    /// </summary>
    private async Task RefreshAccountMeterAsync()
    {
        if (_token.Length == 0) return;
        if (_account?.EndsAt > 0 && _account.EndsAt <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
        {
            // Copies the account record with active set to false instead of changing the shared
            // instance.
            _account = _account with { active = false };
            ApplyMembershipStatus();
        }
        try
        {
            // A null body keeps the previous account; a thrown error jumps to the empty catch and
            // leaves all state as it was.
            _account = await _http.GetFromJsonAsync<AccountInfo>("/api/v1/account") ?? _account;
            // A missing account counts as zero quota, so the speed route is dropped when there is
            // no data.
            if ((_account?.SpeedRemainingBytes ?? 0) <= 0 && _speedEnabled)
            {
                _speedEnabled = false;
                if (_connected)
                {
                    StopCore();
                    _connected = false;
                    _setModeEnabled?.Invoke(true);
                    if (_connectButton != null)
                    {
                        _connectButton.Content = "连 接";
                        _connectButton.Background = B(Brand.Accent);
                        _connectButton.IsEnabled = true;
                    }
                    if (_mainStatus != null)
                    {
                        _mainStatus.Text = "● 高速流量已用完，连接已停止，请充值后重试。";
                        _mainStatus.Foreground = B(Brand.Mark);
                    }
                }
            }
            // Refreshes the quota text and switch, which also reapplies the membership state to
            // the button and status.
            RefreshSpeedControls();
        }
        catch { }
    }

    /// <summary>
    /// Clamps quota to zero or more, turns off and saves an exhausted speed setting, rewrites the
    /// balance text, sets the switch, then reapplies membership state on every call.
    /// </summary>
    private void RefreshSpeedControls()
    {
        var remaining = Math.Max(0, _account?.SpeedRemainingBytes ?? 0);
        if (remaining <= 0 && _speedEnabled)
        {
            _speedEnabled = false;
            WriteFile(_speedFile, "off");
        }
        if (_speedBalanceText != null)
        {
            var state = _speedEnabled ? "已开启" : "已关闭";
            // Bytes to GiB with two decimals; for example 1610612736 bytes shows as 1.50 GiB.
            var gib = remaining / 1024.0 / 1024.0 / 1024.0;
            _speedBalanceText.Text = state + " · " + (remaining <= 0 ? "高速流量不足" : $"剩余 {gib:F2} GiB") +
                                     "\n关闭时使用普通不限量线路 · 每 30 秒自动刷新";
        }
        if (_speedSwitch != null)
        {
            _speedSwitch.IsChecked = _speedEnabled;
            // The switch can change only while the account is active, no core runs and quota is
            // above zero.
            _speedSwitch.IsEnabled = _account?.active == true && !_connected && remaining > 0;
        }
        ApplyMembershipStatus();
    }

    /// <summary>
    /// Fills _nodes from the server, or from a two-entry offline list when the request fails or
    /// returns nothing usable, then fixes up the saved route.
    /// </summary>
    private async Task LoadNodesAsync()
    {
        var fallback = new List<NodeItem>
        {
            new("auto", "自动选择", "离线备用 · 普通线路", true, 0),
            new("speed", "⚡ 高速线路", "需联网查询高速余额", false, 0),
        };
        try
        {
            var directory = await _http.GetFromJsonAsync<NodeDirectory>("/api/v1/nodes");
            // Entries with a blank code are dropped; a null directory or null list becomes an
            // empty list.
            var nodes = directory?.nodes?.Where(n => !string.IsNullOrWhiteSpace(n.code)).ToList() ?? [];
            // Thrown only to reach the catch, so an empty list uses the fallback.
            if (nodes.Count == 0) throw new Exception("empty");
            _nodes = nodes;
            _nodesFromServer = true;
        }
        catch
        {
            _nodes = fallback;
            _nodesFromServer = false;
        }
        // The speed node is never offered as a route, so a saved route of speed becomes the speed
        // switch plus the auto route.
        if (_route == "speed")
        {
            _speedEnabled = true;
            _route = "auto";
        }
        // An unknown route falls back to the first non-speed node; if every node is speed, First
        // throws and the error reaches AfterLoginAsync's caller.
        if (!_nodes.Any(n => n.code == _route && n.code != "speed"))
            _route = _nodes.First(n => n.code != "speed").code;
    }

    /// <summary>
    /// Rebuilds the whole main card on each call and points the control fields at the new controls;
    /// called after login and after the core exits on its own.
    /// </summary>
    private void ShowMain()
    {
        // EndsAt is Unix seconds shown in local time; any account, even one with EndsAt 0, gets a
        // formatted date here.
        var expiry = _account != null
            ? DateTimeOffset.FromUnixTimeSeconds(_account.EndsAt).ToLocalTime().ToString("yyyy-MM-dd HH:mm")
            : "-";
        var planText = new TextBlock
        {
            Text = _account?.plan_name ?? "",
            FontSize = 20,
            FontWeight = FontWeight.Bold,
            Foreground = B(Brand.Ink),
        };
        var expiryText = new TextBlock
        {
            Text = "有效期至 " + expiry,
            FontSize = 12.5,
            Foreground = B(Brand.Muted),
        };

        Button smart = ModeChip("智能加速", "国内与局域网直连，其余走节点", "smart");
        Button global = ModeChip("全局代理", "所有公网流量都经过节点", "global");
        // Recolors both chips from _mode; the click handlers call it after each change.
        void StyleModes()
        {
            StyleChip(smart, _mode == "smart");
            StyleChip(global, _mode == "global");
        }
        // Mode changes are ignored while connected because the running config was fetched with the
        // old mode.
        smart.Click += (_, _) => { if (_connected) return; _mode = "smart"; WriteFile(_modeFile, _mode); StyleModes(); };
        global.Click += (_, _) => { if (_connected) return; _mode = "global"; WriteFile(_modeFile, _mode); StyleModes(); };
        StyleModes();
        var modes = new UniformGrid { Columns = 2, Height = 78 };
        modes.Children.Add(smart);
        modes.Children.Add(global);

        var panel = new StackPanel { Spacing = 16 };
        panel.Children.Add(new StackPanel { Spacing = 3, Children = { planText, expiryText } });
        panel.Children.Add(new TextBlock
        {
            Text = "连接模式",
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Foreground = B(Brand.Muted),
        });
        panel.Children.Add(modes);

        // Route list without the speed node; with no nodes at all it shows a single auto entry.
        _lines = _nodes.Count > 0
            ? _nodes.Where(n => n.code != "speed").ToList()
            : new List<NodeItem> { new("auto", "自动选择", "普通线路", true, 0) };
        var nodeBox = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            FontSize = 14,
            MinHeight = 44,
        };
        foreach (var n in _lines)
            nodeBox.Items.Add(new ComboBoxItem { Content = $"{n.name}   ·   {n.description}", Tag = n.code });
        // A route missing from the list selects index 0, and _route follows so the shown choice is
        // the one used for the config.
        var currentIndex = _lines.FindIndex(n => n.code == _route);
        if (currentIndex < 0) currentIndex = 0;
        nodeBox.SelectedIndex = currentIndex;
        _route = _lines[currentIndex].code;
        // The item Tag holds the node code, which is saved as the route on each change.
        nodeBox.SelectionChanged += (_, _) =>
        {
            if (nodeBox.SelectedItem is ComboBoxItem selected && selected.Tag is string code)
            {
                _route = code;
                WriteFile(_routeFile, _route);
            }
        };
        var nodeHint = _nodesFromServer ? "线路" : "线路（后台暂不可达，显示备用线路）";
        panel.Children.Add(new TextBlock
        {
            Text = nodeHint,
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Foreground = B(Brand.Muted),
        });
        panel.Children.Add(nodeBox);

        _speedBalanceText = new TextBlock
        {
            Foreground = B(Brand.Muted),
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
        };
        _speedSwitch = new ToggleSwitch
        {
            OnContent = "开",
            OffContent = "关",
            VerticalAlignment = VerticalAlignment.Center,
        };
        // With no quota the switch is turned back off; that raises Unchecked, which saves off and
        // refreshes the controls.
        _speedSwitch.Checked += (_, _) =>
        {
            if ((_account?.SpeedRemainingBytes ?? 0) <= 0)
            {
                if (_mainStatus != null)
                {
                    _mainStatus.Text = "● 高速流量不足，请先在网站充值；本次不会建立连接。";
                    _mainStatus.Foreground = B(Brand.Mark);
                }
                _speedSwitch.IsChecked = false;
                return;
            }
            // Saved as on so the next start restores the speed route.
            _speedEnabled = true;
            WriteFile(_speedFile, "on");
            RefreshSpeedControls();
        };
        _speedSwitch.Unchecked += (_, _) =>
        {
            _speedEnabled = false;
            WriteFile(_speedFile, "off");
            RefreshSpeedControls();
        };
        // Star column for the text and an auto column that keeps the switch at its natural width
        // on the right.
        var speedRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var speedText = new StackPanel { Spacing = 4, Children =
        {
            new TextBlock { Text = "高速线路", FontSize = 15, FontWeight = FontWeight.SemiBold, Foreground = B(Brand.Ink) },
            _speedBalanceText,
        } };
        speedRow.Children.Add(speedText);
        _speedSwitch.Margin = new Thickness(16, 0, 0, 0);
        speedRow.Children.Add(_speedSwitch);
        Grid.SetColumn(speedText, 0);
        Grid.SetColumn(_speedSwitch, 1);
        panel.Children.Add(new Border
        {
            Background = B(Brand.Card),
            BorderBrush = B(Brand.Line),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16, 13),
            Child = speedRow,
        });

        var status = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };
        _mainStatus = status;
        // A pending error from an unexpected core exit is shown once and then cleared.
        if (_pendingError != null)
        {
            status.Text = "● " + _pendingError;
            status.Foreground = B(Brand.Mark);
            _pendingError = null;
        }
        else
        {
            status.Text = "● 未连接";
            status.Foreground = B(Brand.Muted);
        }
        // Kept so that the account meter, when it stops the core, unlocks what connect locked.
        _setModeEnabled = on => SetModeEnabled(smart, global, nodeBox, on);
        var connect = PrimaryButton("连 接");
        _connectButton = connect;
        // Toggles: a running connection is stopped, otherwise a connect attempt runs with mode and
        // route locked.
        connect.Click += async (_, _) =>
        {
            if (_connected)
            {
                // 停止：先停核心，再恢复连接按钮
                _connected = false;
                StopCore();
                connect.Content = "连 接";
                connect.Background = B(Brand.Accent);
                status.Text = "● 未连接";
                status.Foreground = B(Brand.Muted);
                SetModeEnabled(smart, global, nodeBox, true);
                RefreshSpeedControls();
                return;
            }
            // Controls stay locked while ConnectAsync runs so mode and route cannot change under
            // the request.
            connect.IsEnabled = false;
            connect.Content = "连接中…";
            status.Text = "● 正在获取配置并启动…";
            status.Foreground = B(Brand.Accent);
            SetModeEnabled(smart, global, nodeBox, false);
            try
            {
                await ConnectAsync();
                // Set only after ConnectAsync returns, which means the core survived its
                // two-second startup wait.
                _connected = true;
                connect.IsEnabled = true;
                connect.Content = "断 开";
                connect.Background = B(Brand.Mark);
                status.Text = "● 已连接 · " + CurrentNodeName();
                status.Foreground = B(Brand.Ok);
                RefreshSpeedControls();
            }
            catch (Exception ex)
            {
                // Stops any core that started before the failure; when none started, StopCore just
                // returns.
                StopCore();
                _connected = false;
                connect.IsEnabled = true;
                connect.Content = "连 接";
                connect.Background = B(Brand.Accent);
                status.Text = "● " + ex.Message;
                status.Foreground = B(Brand.Mark);
                SetModeEnabled(smart, global, nodeBox, true);
                RefreshSpeedControls();
            }
        };
        // First refresh for the new card, which also applies membership state to the new connect
        // button.
        RefreshSpeedControls();
        // 退出登录（清除已保存的登录态）
        var logout = new Button
        {
            Content = "退出登录",
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = B(Brand.Muted),
            FontSize = 12.5,
            Padding = new Thickness(4),
            HorizontalAlignment = HorizontalAlignment.Center,
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
        };
        // Reflects an update found by the startup check, since that check ran before these
        // controls existed.
        _updateStatus = new TextBlock
        {
            Text = _availableUpdate == null ? "客户端版本 " + CurrentVersion() : "发现新版本 " + _availableUpdate.version,
            Foreground = B(_availableUpdate == null ? Brand.Muted : Brand.Ok),
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        _updateButton = new Button
        {
            Content = _availableUpdate == null ? "检查更新" : "更新到 " + _availableUpdate.version,
            Background = Brushes.Transparent,
            BorderBrush = B(Brand.Line),
            BorderThickness = new Thickness(1),
            Foreground = B(Brand.Ink),
            FontSize = 12.5,
            Padding = new Thickness(12, 7),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
        };
        // Ignored while a check runs; with no known update it checks first and downloads straight
        // away if one is found.
        _updateButton.Click += async (_, _) =>
        {
            if (_checkingUpdate) return;
            if (_availableUpdate == null)
                await CheckUpdateAsync(byUser: true);
            if (_availableUpdate != null)
                await DownloadAndApplyUpdateAsync(_availableUpdate);
        };
        // Stops the core, forgets the token in memory, the header and the session file, then shows
        // the login card, which stops the timer.
        logout.Click += (_, _) =>
        {
            StopCore();
            _connected = false;
            _token = "";
            _http.DefaultRequestHeaders.Authorization = null;
            TryDelete(_sessionFile);
            ShowLogin();
        };
        panel.Children.Add(new Border
        {
            Height = 1,
            Background = B(Brand.Line),
            Margin = new Thickness(0, 4),
        });
        panel.Children.Add(status);
        panel.Children.Add(connect);
        panel.Children.Add(_updateStatus);
        panel.Children.Add(_updateButton);
        panel.Children.Add(logout);

        _host.Content = Card(panel);
    }

    /// <summary>
    /// Non-speed nodes shown in the route box; CurrentNodeName looks up names here.
    /// </summary>
    private List<NodeItem> _lines = [];

    /// <summary>
    /// Locks or unlocks the two mode chips and the route box together; a null box is skipped.
    /// </summary>
    private static void SetModeEnabled(Button smart, Button global, ComboBox? node, bool on)
    {
        smart.IsEnabled = on;
        global.IsEnabled = on;
        if (node != null) node.IsEnabled = on;
    }

    /// <summary>
    /// The speed flag wins over the route; an unknown route code falls back to a default label.
    /// </summary>
    private string CurrentNodeName()
    {
        if (_speedEnabled) return "⚡ 高速线路";
        return _lines.FirstOrDefault(n => n.code == _route)?.name ?? "默认线路";
    }

    /// <summary>
    /// Builds a mode button with a bold title over a smaller wrapped description, stretched to fill
    /// its grid cell.
    /// </summary>
    private Button ModeChip(string title, string desc, string code)
    {
        var body = new StackPanel { Spacing = 3, Margin = new Thickness(2) };
        body.Children.Add(new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeight.Bold });
        body.Children.Add(new TextBlock { Text = desc, FontSize = 10.5, Opacity = 0.75, TextWrapping = TextWrapping.Wrap });
        return new Button
        {
            Content = body,
            Margin = new Thickness(3),
            Padding = new Thickness(14, 10),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            VerticalContentAlignment = VerticalAlignment.Center,
            CornerRadius = new CornerRadius(3),
            BorderThickness = new Thickness(1),
        };
    }

    /// <summary>
    /// Active chips are filled with the accent color; inactive ones are transparent with a line
    /// border.
    /// </summary>
    private void StyleChip(Button chip, bool active)
    {
        chip.Background = active ? B(Brand.Accent) : B("#00000000");
        chip.BorderBrush = active ? B(Brand.Accent) : B(Brand.Line);
        chip.Foreground = active ? Brushes.White : B(Brand.Ink);
    }

    /// <summary>
    /// Filled full-width button used for both login and connect.
    /// </summary>
    private Button PrimaryButton(string text) => new()
    {
        Content = text,
        Background = B(Brand.Accent),
        Foreground = Brushes.White,
        FontSize = 15,
        FontWeight = FontWeight.Bold,
        MinHeight = 50,
        HorizontalAlignment = HorizontalAlignment.Stretch,
        HorizontalContentAlignment = HorizontalAlignment.Center,
        CornerRadius = new CornerRadius(3),
        BorderThickness = new Thickness(0),
        Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
    };

    /// <summary>
    /// Rechecks the account and quota, fetches a config for the current mode and route, checks it
    /// with the core, then starts the core with output sent to a log. Throws with a user-facing
    /// message on any failure.
    /// </summary>
    private async Task ConnectAsync()
    {
        // 启动前先到服务端重新核一次有效期：拿不到配置/被拒绝 = 未付费，绝不再启动内核
        _account = await _http.GetFromJsonAsync<AccountInfo>("/api/v1/account")
                   ?? throw new Exception("账户信息无效。");
        // Updates the button and status before throwing, so the card shows the reason as well as
        // the error text.
        if (!_account.active) { ApplyMembershipStatus(); throw new InvalidOperationException(MembershipNotice()); }
        if (_speedEnabled && (_account?.SpeedRemainingBytes ?? 0) <= 0)
            throw new InvalidOperationException("高速流量不足，请先在网站充值；本次不会建立连接。");
        // For example mode smart, speed off and route auto give
        // /api/v1/config?mode=smart&region=auto; with speed on the region is speed.
        var configUrl = "/api/v1/config?mode=" + _mode + "&region=" + (_speedEnabled ? "speed" : _route);
        byte[] config;
        try
        {
            config = await _http.GetByteArrayAsync(configUrl);
        }
        catch (HttpRequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.Forbidden)
        {
            _account = await _http.GetFromJsonAsync<AccountInfo>("/api/v1/account") ?? _account;
            ApplyMembershipStatus();
            throw new InvalidOperationException(MembershipNotice());
        }
        _logPath = Path.Combine(_dir, "singbox.log");
        // Hashing, file writes and the core check run on a worker thread so the window stays
        // responsive.
        var proc = await Task.Run(() =>
        {
            var file = EnsureCore();
            Directory.CreateDirectory(_dir);
            var cfgPath = Path.Combine(_dir, "config.json");
            var staged = cfgPath + ".tmp";
            try
            {
                // The body must be a JSON object with an outbounds array before it is written;
                // anything else becomes one incomplete-config message.
                using var parsed = JsonDocument.Parse(config);
                if (parsed.RootElement.ValueKind != JsonValueKind.Object ||
                    !parsed.RootElement.TryGetProperty("outbounds", out var outbounds) ||
                    outbounds.ValueKind != JsonValueKind.Array)
                    throw new JsonException("missing outbounds");
            }
            catch (JsonException)
            {
                throw new Exception("服务器返回的配置不完整，请稍后重试。");
            }
            // The check runs on a staged copy so a rejected config never replaces config.json.
            File.WriteAllBytes(staged, config);
            var result = RunCore(file, "check -c \"" + staged + "\"");
            // 校验失败时，强制重写一次内核再复核。
            if (!result.ok)
            {
                // Rewriting the core binary and checking again separates a damaged binary from a
                // bad config.
                file = EnsureCore(force: true);
                result = RunCore(file, "check -c \"" + staged + "\"");
            }
            if (!result.ok)
            {
                TryDelete(staged);
                throw new Exception(DescribeCheckFailure(result.output));
            }
            // Only a config that passed the check replaces config.json.
            File.Move(staged, cfgPath, overwrite: true);
            // Emptying the log per connection means TailLog reads only this run's output.
            try { File.WriteAllText(_logPath, ""); } catch { }
            var psi = new ProcessStartInfo(file, "run -c \"" + cfgPath + "\"")
            {
                UseShellExecute = false,
                CreateNoWindow = !WinConsole.Ready,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            var p = Process.Start(psi) ?? throw new Exception("无法启动核心。");
            // 后台持续把核心输出追加进日志，连接异常时才能看到真实原因
            p.OutputDataReceived += (_, e) => { if (e.Data != null) try { File.AppendAllText(_logPath, e.Data + "\n"); } catch { } };
            p.ErrorDataReceived += (_, e) => { if (e.Data != null) try { File.AppendAllText(_logPath, e.Data + "\n"); } catch { } };
            // Starts the asynchronous reads that feed the two handlers above; a failure here is
            // ignored.
            try { p.BeginOutputReadLine(); p.BeginErrorReadLine(); } catch { }
            return p;
        });
        // Set on the UI thread after the worker returns, so StopCore and the Exited handler see
        // the same process.
        _core = proc;
        // 核心若在运行中意外退出，自动同步连接状态并回到主界面
        proc.EnableRaisingEvents = true;
        // Posted to the UI thread. It ignores a process that StopCore already replaced and exits
        // while _connected is false, which covers the startup wait; otherwise it stores the error
        // and rebuilds the main card only when a card is shown.
        proc.Exited += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            if (_core != proc || !_connected) return;
            _connected = false;
            _pendingError = DescribeFailure(TailLog(_logPath));
            if (_host.Content is Border) ShowMain();
        });
        // Up to 8 waits of 250 ms, so an immediate crash within about two seconds surfaces as a
        // connect error.
        for (var i = 0; i < 8 && !proc.HasExited; i++)
            await Task.Delay(250);
        if (proc.HasExited)
            throw new Exception(DescribeFailure(TailLog(_logPath)));
    }

    private static string TailLog(string path)
    {
        try
        {
            var lines = File.ReadAllLines(path);
            return string.Join("\n", lines[^Math.Min(8, lines.Length)..]);
        }
        catch { return ""; }
    }

    /// <summary>
    /// Picks a message in order: adapter-related text first, then missing admin rights on Windows,
    /// then the first line containing FATAL or ERROR (case-sensitive), then a generic message.
    /// </summary>
    private static string DescribeFailure(string log)
    {
        if (log.Contains("already exists") || log.Contains("Element not found") || log.Contains("configure tun") || log.Contains("create adapter"))
            return "网络适配器残留，请重启电脑后重连（新版已修复，不会再残留）。";
        if (OperatingSystem.IsWindows() && !IsAdmin())
            return "请以管理员身份运行。";
        var fatal = log.Split('\n').FirstOrDefault(l => l.Contains("FATAL") || l.Contains("ERROR"));
        if (!string.IsNullOrWhiteSpace(fatal)) return "核心启动失败：" + fatal.Trim();
        return "核心启动失败，请重试（详见 singbox.log）。";
    }

    /// <summary>
    /// Non-Windows systems and any failure to query the identity count as admin, so the admin
    /// message never appears there.
    /// </summary>
    private static bool IsAdmin()
    {
        if (!OperatingSystem.IsWindows()) return true;
        try
        {
            using var id = System.Security.Principal.WindowsIdentity.GetCurrent();
            return new System.Security.Principal.WindowsPrincipal(id).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
        catch { return true; }
    }

    /// <summary>把客户端内嵌的核心准备好（已存在且哈希正确就复用）。
    /// 始终采用「写临时文件 → 校验哈希 → 原子替换」，绝不让杀软/半写状态里的损坏内核蒙混过关。</summary>
    private string EnsureCore(bool force = false)
    {
        // Hashes the embedded core and reuses the file on disk only when its SHA-256 matches and
        // force is false; otherwise it writes a temp file, re-reads and checks it, then moves it
        // into place.
        var dir = Path.Combine(_dir, "core");
        var file = Path.Combine(dir, OperatingSystem.IsWindows() ? "sing-box.exe" : "sing-box");
        // A missing resource throws, which ConnectAsync reports as the connect error.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("alretor.core")
                           ?? throw new Exception("客户端内置核心缺失，请重新下载安装包。");
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        var embedded = ms.ToArray();
        var embeddedHash = SHA256.HashData(embedded);

        var reuse = false;
        // Any read failure on the existing file counts as a mismatch and leads to a rewrite.
        if (!force && File.Exists(file))
        {
            try
            {
                var onDisk = SHA256.HashData(File.ReadAllBytes(file));
                reuse = CryptographicOperations.FixedTimeEquals(onDisk, embeddedHash);
            }
            catch { reuse = false; }
        }
        if (!reuse)
        {
            Directory.CreateDirectory(dir);
            var temp = file + ".tmp";
            File.WriteAllBytes(temp, embedded);
            // The temp file is read back and hashed so content changed after writing is caught
            // before it replaces the core.
            if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(File.ReadAllBytes(temp)), embeddedHash))
            {
                TryDelete(temp);
                throw new Exception("客户端核心写入校验失败，请检查安全软件后重试。");
            }
            File.Move(temp, file, overwrite: true);
        }
        // Sets user read, write and execute on every call, so a rewritten file is runnable.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(file, UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
        return file;
    }

    /// <summary>
    /// Runs the core once and waits for it. Both output streams are read concurrently before
    /// waiting, so a full pipe cannot stall the child; ok means exit code 0, and a start failure
    /// returns false with the exception text.
    /// </summary>
    private static (bool ok, string output) RunCore(string file, string arguments)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            }) ?? throw new Exception("无法启动客户端核心。");
            var readOut = process.StandardOutput.ReadToEndAsync();
            var readErr = process.StandardError.ReadToEndAsync();
            process.WaitForExit();
            Task.WaitAll(readOut, readErr);
            // Joins the non-blank stdout and stderr texts with a newline.
            var output = string.Join("\n", new[] { readOut.Result, readErr.Result }.Where(s => !string.IsNullOrWhiteSpace(s)));
            return (process.ExitCode == 0, output);
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    /// <summary>
    /// Uses the first line containing FATAL or ERROR in any case, else the first non-empty line,
    /// cut to 240 characters plus an ellipsis; for example a 300-character line shows its first
    /// 240.
    /// </summary>
    private static string DescribeCheckFailure(string output)
    {
        var fatal = output.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault(l => l.Contains("FATAL", StringComparison.OrdinalIgnoreCase)
                              || l.Contains("ERROR", StringComparison.OrdinalIgnoreCase))
            ?? output.Split('\n', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        if (string.IsNullOrWhiteSpace(fatal)) return "配置校验失败，请检查安全软件后重试。";
        fatal = fatal.Trim();
        if (fatal.Length > 240) fatal = fatal[..240] + "…";
        return "配置校验失败：" + fatal;
    }

    /// <summary>
    /// Safe to call repeatedly: the field is cleared first and a null process returns at once.
    /// </summary>
    private void StopCore(bool wait = false)
    {
        var p = _core;
        _core = null;
        if (p == null) return;
        // 先发送 Ctrl+C，让 TUN 网卡与全局路由被原路拆除。
        var breakSent = false;
        // Tries a graceful stop first so the core can tear down its TUN adapter and routes.
        try { if (!p.HasExited) breakSent = WinConsole.SendBreak(); } catch { }
        // Kills the process tree at once when no break was sent; otherwise waits up to 4000 ms and
        // kills only if still running, then disposes.
        void Reap()
        {
            // 未能发送 Ctrl+C 或核心 4 秒内未退出时，结束整个进程树，
            // 不把特权 sing-box 子进程留在后台继续运行。
            try { if (!breakSent || !p.WaitForExit(4000)) if (!p.HasExited) p.Kill(entireProcessTree: true); } catch { try { if (!p.HasExited) p.Kill(entireProcessTree: true); } catch { } }
            try { p.Dispose(); } catch { }
        }
        // 退出程序时同步执行；正常断开则在后台等待
        if (wait) Reap();
        else Task.Run(Reap);
    }

    /// <summary>
    /// Fetches a public notice file with its own 5-second client, independent of the API base
    /// address and token. Shows the bar when the notice is active or emergency is true; a missing
    /// property or any error leaves the bar hidden.
    /// </summary>
    private async Task LoadNoticeAsync(bool emergency)
    {
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("SelreRex/" + CurrentVersion());
            using var doc = JsonDocument.Parse(await client.GetStringAsync("https://notices.example/.well-known/service-notices.json"));
            var notice = doc.RootElement.GetProperty("alretor");
            if (!(notice.TryGetProperty("active", out var active) && active.GetBoolean()) && !emergency)
                return;
            // Emergency mode reads emergency_zh, otherwise message_zh; a missing or blank text
            // gets a default message.
            var field = emergency ? "emergency_zh" : "message_zh";
            var text = notice.TryGetProperty(field, out var value) ? value.GetString() : null;
            if (string.IsNullOrWhiteSpace(text)) text = "请查看最新服务状态。";
            // Posted to the UI thread because the awaited request may resume elsewhere.
            Dispatcher.UIThread.Post(() =>
            {
                _notice.Text = "【公告】" + text;
                _noticeBar.IsVisible = true;
            });
        }
        catch { }
    }

    /// <summary>
    /// Anything not Windows or macOS is reported as linux.
    /// </summary>
    private static string PlatformName() =>
        OperatingSystem.IsWindows() ? "windows" :
        OperatingSystem.IsMacOS() ? "macos" : "linux";

    private static string CurrentVersion() =>
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// Asks the server for the latest version on this platform and records it when newer. UI
    /// changes are posted; at startup the update controls are still null, so ShowMain reads
    /// _availableUpdate instead. Errors are shown only for user-started checks.
    /// </summary>
    private async Task CheckUpdateAsync(bool byUser)
    {
        if (_checkingUpdate) return;
        _checkingUpdate = true;
        Dispatcher.UIThread.Post(() =>
        {
            if (_updateButton != null)
            {
                _updateButton.IsEnabled = false;
                _updateButton.Content = "检查中…";
            }
            if (byUser && _updateStatus != null) _updateStatus.Text = "正在检查新版本…";
        });
        try
        {
            var info = await _http.GetFromJsonAsync<ClientUpdateInfo>(
                "/api/v1/client-update?platform=" + PlatformName());
            // Version.TryParse needs at least two numeric parts; for example 1.5 parses and v1.5
            // fails.
            if (info == null || !Version.TryParse(info.version, out var remote))
                throw new Exception("更新信息无效。");
            var local = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);
            _availableUpdate = remote > local ? info : null;
            Dispatcher.UIThread.Post(() =>
            {
                if (_updateStatus != null)
                {
                    _updateStatus.Text = _availableUpdate == null
                        ? "当前已是最新版本 " + CurrentVersion()
                        : "发现新版本 " + _availableUpdate.version + " · " + _availableUpdate.notes;
                    _updateStatus.Foreground = B(_availableUpdate == null ? Brand.Muted : Brand.Ok);
                }
                if (_updateButton != null)
                    _updateButton.Content = _availableUpdate == null
                        ? "检查更新"
                        : "更新到 " + _availableUpdate.version;
            });
        }
        catch (Exception ex)
        {
            if (byUser)
                Dispatcher.UIThread.Post(() =>
                {
                    if (_updateStatus != null) _updateStatus.Text = "检查失败：" + ex.Message;
                });
        }
        finally
        {
            // Cleared in finally so a failed check does not block later checks.
            _checkingUpdate = false;
            Dispatcher.UIThread.Post(() =>
            {
                if (_updateButton != null) _updateButton.IsEnabled = true;
            });
        }
    }

    /// <summary>
    /// Downloads the update to a .part file, checks its size and SHA-256, renames it, then hands it
    /// to the system installer or to a self-replace script on Windows.
    /// </summary>
    private async Task DownloadAndApplyUpdateAsync(ClientUpdateInfo info)
    {
        if (_updateButton == null || _updateStatus == null) return;
        _updateButton.IsEnabled = false;
        _updateButton.Content = "正在下载…";
        try
        {
            // A relative URL is resolved against the API base; the result must use https and the
            // API host.
            var url = new Uri(new Uri("https://portal.example"), info.url);
            if (url.Scheme != Uri.UriSchemeHttps ||
                !string.Equals(url.Host, new Uri("https://portal.example").Host, StringComparison.OrdinalIgnoreCase))
                throw new Exception("更新地址未通过安全校验。");
            // The digest must be exactly 64 hex characters before any download starts.
            if (!System.Text.RegularExpressions.Regex.IsMatch(info.sha256 ?? "", "^[0-9a-fA-F]{64}$"))
                throw new Exception("更新摘要无效。");

            var updateDir = Path.Combine(_dir, "updates");
            Directory.CreateDirectory(updateDir);
            var extension = OperatingSystem.IsWindows() ? ".exe" :
                            OperatingSystem.IsMacOS() ? ".zip" : ".deb";
            // Spaces in the name become hyphens, followed by the version and extension; for
            // example version 1.3.0 on macOS ends in -1.3.0.zip.
            var target = Path.Combine(updateDir, "AlreTor Connect".Replace(" ", "-") + "-" + info.version + extension);
            var temp = target + ".part";
            // Removes a leftover partial file, since FileMode.CreateNew fails when the file
            // already exists.
            TryDelete(temp);
            using (var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
            {
                // A failed status throws here and lands in the catch below.
                response.EnsureSuccessStatusCode();
                // 禁止跨域/协议降级重定向：内容不可信时此前的 SHA-256 校验也可能被服务端误导。
                if (response.RequestMessage?.RequestUri is not { Scheme: "https" } finalUri ||
                    !string.Equals(finalUri.Host, new Uri("https://portal.example").Host, StringComparison.OrdinalIgnoreCase))
                    throw new Exception("更新下载发生了不安全的跳转。");
                using var input = await response.Content.ReadAsStreamAsync();
                using var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                await input.CopyToAsync(output);
                await output.FlushAsync();
            }
            // Size is checked only when the server gives a positive size.
            if (info.size > 0 && new FileInfo(temp).Length != info.size)
                throw new Exception("更新文件大小不匹配。");
            await using (var checkStream = File.OpenRead(temp))
            {
                // ToHexString gives uppercase hex, so the comparison ignores case.
                var hash = Convert.ToHexString(await SHA256.HashDataAsync(checkStream));
                if (!hash.Equals(info.sha256, StringComparison.OrdinalIgnoreCase))
                    throw new Exception("更新文件 SHA-256 校验失败。");
            }
            // The final file name appears only after both checks pass.
            File.Move(temp, target, overwrite: true);
            _updateStatus.Text = "下载和完整性校验完成，正在交给系统安装。";
            // The script waits up to 60 x 250 ms = 15 seconds for this process to exit, copies the
            // download over the running executable, starts it and deletes itself; Close then fires
            // Closing, which stops the core.
            if (OperatingSystem.IsWindows())
            {
                var current = Environment.ProcessPath ?? throw new Exception("无法定位当前程序。");
                var script = Path.Combine(updateDir, "apply-update.ps1");
                var quotedTarget = PowerShellQuote(target);
                var quotedCurrent = PowerShellQuote(current);
                var body =
                    "$ErrorActionPreference='Stop'\r\n" +
                    $"$pidToWait={Environment.ProcessId}\r\n" +
                    "for($i=0;$i -lt 60;$i++){if(-not(Get-Process -Id $pidToWait -ErrorAction SilentlyContinue)){break};Start-Sleep -Milliseconds 250}\r\n" +
                    $"Copy-Item -LiteralPath {quotedTarget} -Destination {quotedCurrent} -Force\r\n" +
                    "Start-Process -FilePath " + quotedCurrent + "\r\n" +
                    "Remove-Item -LiteralPath $PSCommandPath -Force\r\n";
                // Written with a UTF-8 BOM so Windows PowerShell reads non-ASCII paths in the
                // script correctly.
                File.WriteAllText(script, body, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
                Process.Start(new ProcessStartInfo("powershell.exe",
                    "-NoProfile -ExecutionPolicy Bypass -File \"" + script + "\"")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                });
                Close();
            }
            else
            {
                // Other systems copy the package to the Downloads folder and open it with the
                // desktop opener; the app keeps running.
                var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                Directory.CreateDirectory(downloads);
                var openPath = Path.Combine(downloads, Path.GetFileName(target));
                File.Copy(target, openPath, overwrite: true);
                var opener = OperatingSystem.IsMacOS() ? "open" : "xdg-open";
                Process.Start(new ProcessStartInfo(opener, "\"" + openPath + "\"") { UseShellExecute = false });
                _updateButton.Content = "已打开安装包";
                _updateButton.IsEnabled = true;
            }
        }
        catch (Exception ex)
        {
            _updateStatus.Text = "更新失败：" + ex.Message;
            _updateButton.Content = "重新更新";
            _updateButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Wraps a value as a single-quoted PowerShell literal, doubling inner quotes; for example
    /// C:\it's\a.exe becomes 'C:\it''s\a.exe'.
    /// </summary>
    internal static string PowerShellQuote(string value) => "'" + value.Replace("'", "''") + "'";

    /// <summary>
    /// Returns the trimmed file text, or the fallback when the file is missing or cannot be read.
    /// </summary>
    private static string ReadFile(string path, string fallback)
    {
        try { return File.Exists(path) ? File.ReadAllText(path).Trim() : fallback; }
        catch { return fallback; }
    }

    /// <summary>
    /// Creates the folder, writes the value and on non-Windows limits the file to user read and
    /// write; any failure is ignored, so the value just is not saved.
    /// </summary>
    private void WriteFile(string path, string value)
    {
        try
        {
            Directory.CreateDirectory(_dir);
            File.WriteAllText(path, value);
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(path, UnixFileMode.UserWrite | UnixFileMode.UserRead);
        }
        catch { }
    }

    /// <summary>
    /// Deletes a file if present and ignores any failure.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
}
