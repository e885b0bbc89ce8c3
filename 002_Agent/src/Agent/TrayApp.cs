using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Agent;

/// <summary>
/// The tray program: the notify icon, the agent service (started with the tray app and stopped on
/// exit) and one panel with the connection state, the log lines and sign-in. The panel opens by
/// itself while the agent waits for sign-in.
/// </summary>
public sealed class TrayApp : ApplicationContext
{
    private const int MaxLogLines = 500;
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private readonly AgentService _service;
    private readonly ILogger<TrayApp> _logger;
    private readonly NotifyIcon _trayIcon;
    private readonly Form _panel;
    private readonly Label _stateLabel;
    private readonly TextBox _emailBox;
    private readonly TextBox _passwordBox;
    private readonly Button _signInButton;
    private readonly Button _signOutButton;
    private readonly Label _signInStatus;
    private readonly ListBox _logList;

    public TrayApp(AgentService service, AgentConfiguration configuration, string configPath, ILoggerFactory loggerFactory)
    {
        _service = service;
        _logger  = loggerFactory.CreateLogger<TrayApp>();

        _stateLabel    = new Label { Dock = DockStyle.Top, Height = 32, Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
        _emailBox      = new TextBox { Width = 180 };
        _passwordBox   = new TextBox { Width = 120, UseSystemPasswordChar = true };
        _signInButton  = new Button { Text = "Sign in", AutoSize = true };
        _signOutButton = new Button { Text = "Sign out", AutoSize = true };
        _signInStatus  = new Label { AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
        _logList       = new ListBox { Dock = DockStyle.Fill, HorizontalScrollbar = true, IntegralHeight = false };
        _logList.Items.AddRange(StatusFormSink.Lines);

        var signInRow = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 64 };
        signInRow.Controls.AddRange(new Control[]
        {
            new Label { Text = "E-mail", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, _emailBox,
            new Label { Text = "Password", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, _passwordBox,
            _signInButton, _signOutButton, _signInStatus,
        });
        var exitButton = new Button { Text = "Exit", AutoSize = true };
        var bottomRow  = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, FlowDirection = FlowDirection.RightToLeft };
        bottomRow.Controls.Add(exitButton);

        _panel = new Form
        {
            Text          = "TALLAREL Agent",
            ClientSize    = new Size(640, 420),
            StartPosition = FormStartPosition.CenterScreen,
        };
        // Docking runs from the last control added to the first, so the log fills what is left.
        _panel.Controls.AddRange(new Control[] { _logList, bottomRow, signInRow, _stateLabel });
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
