using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Agent;

/// <summary>
/// The tray program: the notify icon, the agent service (started with the tray app and stopped on
/// exit) and one panel with the connection state, the log lines, sign-in, the game settings and
/// the notification switches. The panel opens by itself while the agent waits for sign-in.
/// </summary>
public sealed class TrayApp : ApplicationContext
{
    private const int MaxLogLines = 500;
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private readonly AgentService _service;
    private readonly AgentConfiguration _configuration;
    private readonly string _configPath;
    private readonly AgentPanelSettings _panelSettings = AgentPanelSettings.Load();
    private readonly ILogger<TrayApp> _logger;
    private readonly NotifyIcon _trayIcon;
    private readonly Form _panel;
    private readonly Label _stateLabel;
    private readonly TextBox _emailBox;
    private readonly TextBox _passwordBox;
    private readonly Button _signInButton;
    private readonly Button _signOutButton;
    private readonly Label _signInStatus;
    private readonly TextBox _gameBox;
    private readonly TextBox _workingDirectoryBox;
    private readonly TextBox _launcherBox;
    private readonly Label _settingsStatus;
    private readonly ListBox _logList;
    private AgentConnectionState _shownState;

    public TrayApp(AgentService service, AgentConfiguration configuration, string configPath, ILoggerFactory loggerFactory)
    {
        _service       = service;
        _configuration = configuration;
        _configPath    = configPath;
        _logger        = loggerFactory.CreateLogger<TrayApp>();

        _stateLabel          = new Label { Dock = DockStyle.Top, Height = 32, Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
        _emailBox            = new TextBox { Width = 180 };
        _passwordBox         = new TextBox { Width = 120, UseSystemPasswordChar = true };
        _signInButton        = new Button { Text = "Sign in", AutoSize = true };
        _signOutButton       = new Button { Text = "Sign out", AutoSize = true };
        _signInStatus        = new Label { AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
        _gameBox             = new TextBox { Dock = DockStyle.Fill, Text = configuration.GameExecutable };
        _workingDirectoryBox = new TextBox { Dock = DockStyle.Fill, Text = configuration.GameWorkingDirectory };
        _launcherBox         = new TextBox { Dock = DockStyle.Fill, Text = configuration.LauncherExecutable };
        _settingsStatus      = new Label { AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
        _logList             = new ListBox { Dock = DockStyle.Fill, HorizontalScrollbar = true, IntegralHeight = false };
        _logList.Items.AddRange(StatusFormSink.Lines);

        var signInRow = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 64 };
        signInRow.Controls.AddRange(new Control[]
        {
            new Label { Text = "E-mail", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, _emailBox,
            new Label { Text = "Password", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, _passwordBox,
            _signInButton, _signOutButton, _signInStatus,
        });
        var settingsTable = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2 };
        settingsTable.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        settingsTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var saveButton = new Button { Text = "Save", AutoSize = true };
        settingsTable.Controls.AddRange(new Control[]
        {
            new Label { Text = "Game executable", AutoSize = true, Anchor = AnchorStyles.Left }, _gameBox,
            new Label { Text = "Working directory", AutoSize = true, Anchor = AnchorStyles.Left }, _workingDirectoryBox,
            new Label { Text = "Launcher", AutoSize = true, Anchor = AnchorStyles.Left }, _launcherBox,
            saveButton, _settingsStatus,
        });

        var notificationsRow = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 32 };
        var notificationsSwitch = new CheckBox { Text = "Notifications:", AutoSize = true, Checked = _panelSettings.NotificationsEnabled };
        notificationsSwitch.CheckedChanged += (_, _) =>
        {
            _panelSettings.NotificationsEnabled = notificationsSwitch.Checked;
            _panelSettings.Save();
        };
        notificationsRow.Controls.Add(notificationsSwitch);
        foreach (AgentConnectionState state in Enum.GetValues(typeof(AgentConnectionState)))
        {
            var name = state.ToString();
            var stateSwitch = new CheckBox { Text = name, AutoSize = true, Checked = _panelSettings.IsEventEnabled(name) };
            stateSwitch.CheckedChanged += (_, _) =>
            {
                _panelSettings.EventNotifications[name] = stateSwitch.Checked;
                _panelSettings.Save();
            };
            notificationsRow.Controls.Add(stateSwitch);
        }

        var exitButton = new Button { Text = "Exit", AutoSize = true };
        var bottomRow  = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, FlowDirection = FlowDirection.RightToLeft };
        bottomRow.Controls.Add(exitButton);

        _panel = new Form
        {
            Text          = "TALLAREL Agent",
            ClientSize    = new Size(640, 560),
            StartPosition = FormStartPosition.CenterScreen,
        };
        // Docking runs from the last control added to the first, so the log fills what is left.
        _panel.Controls.AddRange(new Control[] { _logList, bottomRow, notificationsRow, settingsTable, signInRow, _stateLabel });
        _panel.AcceptButton = _signInButton;
        // Closing the panel only hides it; the agent goes on in the tray.
        _panel.FormClosing += (_, e) =>
        {
            if (e.CloseReason != CloseReason.UserClosing) return;
            e.Cancel = true;
            _panel.Hide();
        };
        _signInButton.Click  += OnSignInClick;
        _signOutButton.Click += OnSignOutClick;
        saveButton.Click     += OnSaveSettingsClick;
        exitButton.Click     += (_, _) => Exit();

        var menu = new ContextMenuStrip();
        menu.Items.Add("Open panel", null, (_, _) => ShowPanel());
        menu.Items.Add("Exit", null, (_, _) => Exit());
        _trayIcon = new NotifyIcon
        {
            Icon             = SystemIcons.Application,
            Text             = "TALLAREL Agent",
            ContextMenuStrip = menu,
            Visible          = true,
        };
        _trayIcon.DoubleClick += (_, _) => ShowPanel();

        // The handle is made now so that events from other threads can be posted to the panel
        // before it is first shown.
        _ = _panel.Handle;
        StatusFormSink.LineAdded         += OnLogLine;
        _service.ConnectionStateChanged += OnConnectionStateChanged;
        _shownState = _service.CurrentConnectionState;
        ShowState(_service.CurrentConnectionState, _service.ConnectionRetryIn);
        _ = Task.Run(_service.StartAsync);
    }

    /// <summary>Shows the panel; safe from any thread.</summary>
    public void ActivatePanel() => OnUiThread(ShowPanel);

    private void OnUiThread(Action action)
    {
        if (!_panel.IsDisposed) _panel.BeginInvoke(action);
    }

    private void ShowPanel()
    {
        _panel.Show();
        if (_panel.WindowState == FormWindowState.Minimized) _panel.WindowState = FormWindowState.Normal;
        _panel.Activate();
    }

    private void OnLogLine(string line) => OnUiThread(() =>
    {
        _logList.Items.Add(line);
        if (_logList.Items.Count > MaxLogLines) _logList.Items.RemoveAt(0);
        _logList.TopIndex = _logList.Items.Count - 1;
    });

    private void OnConnectionStateChanged(AgentConnectionState state, int retryIn) =>
        OnUiThread(() => ShowState(state, retryIn));

    private void ShowState(AgentConnectionState state, int retryIn)
    {
        var text = state switch
        {
            AgentConnectionState.WaitingForLogin             => "Waiting for sign-in",
            AgentConnectionState.Connecting when retryIn > 0 => $"Disconnected — retrying in {retryIn} s",
            AgentConnectionState.Connecting                  => "Connecting...",
            AgentConnectionState.Connected                   => "Connected",
            _                                                => "Disconnected",
        };
        _stateLabel.Text = text;
        _trayIcon.Text   = "TALLAREL Agent — " + text;
        // The countdown repeats the same state each second; only a change of state is told.
        if (state != _shownState && _panelSettings.ShouldNotify(state.ToString()))
        {
            _trayIcon.ShowBalloonTip(5000, "TALLAREL Agent", text, ToolTipIcon.Info);
            _logger.LogDebug("Notification shown: {Text}", text);
        }
        _shownState = state;

        var waiting = state == AgentConnectionState.WaitingForLogin;
        _emailBox.Enabled = _passwordBox.Enabled = _signInButton.Enabled = waiting;
        _signOutButton.Enabled = !waiting;
        if (waiting) ShowPanel();
    }

    private async void OnSignInClick(object? sender, EventArgs e)
    {
        var email    = _emailBox.Text.Trim();
        var password = _passwordBox.Text;
        if (email.Length == 0 || password.Length == 0)
        {
            _signInStatus.Text = "Enter your e-mail and password";
            return;
        }

        _signInButton.Enabled = false;
        _signInStatus.Text    = "Signing in...";
        try
        {
            var body = new StringContent(JsonSerializer.Serialize(new { email, password }), Encoding.UTF8, "application/json");
            using var response = await _http.PostAsync(PrivateConfig.LoginUrl, body);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Sign-in refused: {Status}", (int)response.StatusCode);
                _signInStatus.Text    = $"Sign-in refused ({(int)response.StatusCode})";
                _signInButton.Enabled = true;
                return;
            }
            using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            // The service polls for the token while it waits, and connects once it is there.
            SecureStorage.SaveToken(json.RootElement.GetProperty("token").GetString() ?? "");
            _passwordBox.Clear();
            _signInStatus.Text = "Signed in";
            _logger.LogInformation("Signed in as {Email}", email);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Sign-in failed: {Message}", ex.Message);
            _signInStatus.Text    = "Sign-in failed: " + ex.Message;
            _signInButton.Enabled = true;
        }
    }

    private void OnSignOutClick(object? sender, EventArgs e)
    {
        SecureStorage.ClearToken();
        _signInStatus.Text = "";
        _logger.LogInformation("Signed out");
        // Dropping the connection sends the retry loop back, where it finds no token and waits.
        _service.ForceReconnect();
    }

    /// <summary>
    /// The service holds the same configuration object, so the next game start uses the new paths;
    /// the file makes them last over a restart.
    /// </summary>
    private async void OnSaveSettingsClick(object? sender, EventArgs e)
    {
        _configuration.GameExecutable       = _gameBox.Text.Trim();
        _configuration.GameWorkingDirectory = _workingDirectoryBox.Text.Trim();
        _configuration.LauncherExecutable   = _launcherBox.Text.Trim();
        try
        {
            await _configuration.SaveAsync(_configPath);
            _settingsStatus.Text = "Saved";
            _logger.LogInformation("Settings saved to {Path}", _configPath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Settings not saved to {Path}: {Message}", _configPath, ex.Message);
            _settingsStatus.Text = "Not saved: " + ex.Message;
        }
    }

    private void Exit()
    {
        _logger.LogInformation("Exit requested from the tray");
        StatusFormSink.LineAdded         -= OnLogLine;
        _service.ConnectionStateChanged -= OnConnectionStateChanged;
        _service.Stop();
        _service.Dispose();
        _trayIcon.Visible = false;
        _trayIcon.Dispose();
        _panel.Dispose();
        ExitThread();
    }
}
