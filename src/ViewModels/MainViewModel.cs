/*
 * Backs the main window of a WireGuard tunnel client: it signs the user in, with an optional MFA
 * step, fetches or imports a tunnel config, starts and stops the tunnel, and keeps status, traffic
 * and verification readings current. A one-second DispatcherTimer drives TickAsync. Each tick
 * samples throughput, and on slower multiples of the tick counter it also polls the tunnel state,
 * asks the server to confirm the peer handshake and looks up the exit IP. Every change assigned to
 * Status passes through OnStatusTransition, which owns the connected timer, starts the
 * post-connect verification burst and raises notifications. Auth changes arrive through
 * AuthService.StateChanged and are moved onto the UI dispatcher. They then trigger provisioning
 * and optional auto-connect, the same follow-up that runs after an MFA or TOTP code is accepted.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PelteLix.Services;

namespace PelteLix.ViewModels;

/// <summary>
/// Every bound value is a property that raises change notification through Set or Raise. Computed
/// properties such as StatusText have no backing field, so whatever changes their inputs must raise
/// them by name.
/// </summary>
public sealed class MainViewModel : ObservableObject
{
    private readonly AppSettings _settings;
    private readonly AuthService _auth;
    /// <summary>
    /// Samples adapter throughput and handshake stats, sends pings and looks up the exit IP for the
    /// polling loop and the verification burst.
    /// </summary>
    private readonly StatusMonitor _monitor = new();
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Counts timer ticks and sets the slower cadences in TickAsync by modulo: status every 2
    /// ticks, server verification every 4, and exit IP every 10, or every 3 while connected with no
    /// address yet.
    /// </summary>
    private int _tick;

    private TunnelStatus _status = TunnelStatus.Unknown;
    /// <summary>
    /// Non-null exactly while the view model treats the tunnel as connected. OnStatusTransition
    /// sets and clears it, and it keeps connect and disconnect handling from running twice.
    /// </summary>
    private DateTime? _connectedSince;
    private bool _serverVerified;
    private bool _exitProtected;
    private string _exitIp = "—";
    private string _downRate = "0.0 B/s";
    private string _upRate = "0.0 B/s";
    private string _totals = "↓ 0.0 B   ↑ 0.0 B";
    private string _liveness = "—";
    private string _connectedSinceText = "";
    private string _handshakeText = "—";
    private string _cfgEndpoint = "—";
    private string _cfgAddress = "—";
    private string _cfgAllowed = "—";
    private string _cfgDns = "—";
    private bool _autoConnect;
    private bool _startOnLogin;

    // auth state
    private string _email = "";
    private string _mfaCode = "";
    private bool _isSigningIn;
    private string _loginError = "";
    private bool _isMfaStage;
    private bool _mfaSetup;
    private string _mfaManualKey = "";
    private string _mfaRecoveryText = "";
    /// <summary>
    /// Carries the first sign-in step into SubmitMfaAsync together with _pendingEmail; an empty
    /// ticket sends the user back to the credential stage.
    /// </summary>
    private string _mfaTicket = "";
    private string _pendingEmail = "";
    /// <summary>
    /// Counts consecutive failures. _lockoutUntilUtc starts at MinValue, so LoginLocked stays false
    /// until the fifth failure sets a real deadline.
    /// </summary>
    private int _failedLogins;
    private DateTime _lockoutUntilUtc = DateTime.MinValue;

    private string _provisionStatus = "";
    /// <summary>
    /// Manifest entry from the last CheckUpdateAsync; ApplyUpdateAsync downloads from it and does
    /// nothing while it is null.
    /// </summary>
    private UpdateInfo? _pendingUpdate;
    private bool _updateAvailable;
    private string _updateStatus = "";
    private double _updateProgress;
    private bool _updateInProgress;
    /// <summary>
    /// Marks that the post-sign-in follow-up has run for this session. OnAuthChanged clears it on
    /// sign-out, so the next sign-in runs provisioning and auto-connect again.
    /// </summary>
    private bool _totpPassed;
    private BitmapImage? _setupQr;
    /// <summary>
    /// Enrollment secret kept in memory until a matching code confirms it; only then is it written
    /// to TotpStore.
    /// </summary>
    private string? _setupSecret;
    private string _totpStatus = "";
    private string _setupKeyDisplay = "";

    /// <summary>
    /// StateChanged reports every new Status value after transition handling; Notify carries a
    /// title and a body for user-facing notices.
    /// </summary>
    public event Action<TunnelStatus>? StateChanged;
    public event Action<string, string>? Notify;

    /// <summary>
    /// Hooks supplied by the view. FilePicker returns a chosen path or null, and ShowMessage shows
    /// a title and text; when either is unset, imports and messages are skipped.
    /// </summary>
    public Func<string?>? FilePicker { get; set; }
    public Action<string, string>? ShowMessage { get; set; }

    /// <summary>
    /// The auth handler is attached before InitAuthAsync starts session validation, so its state
    /// change reaches OnAuthChanged. The commands exist before any Status change calls
    /// RaiseCanExecuteChanged on them.
    /// </summary>
    public MainViewModel(AppSettings settings)
    {
        _settings = settings;
        _autoConnect = settings.AutoConnect;
        _startOnLogin = AppSettings.IsStartOnLoginEnabled();
        _email = settings.LastEmail;
        _auth = new AuthService(settings.AccountsBaseUrl);
        _auth.StateChanged += OnAuthChanged;

        // Enabled only when no transition is under way, WireGuard is installed, a config exists,
        // the user is signed in and the TOTP gate is hidden; ToggleAsync re-checks most of these
        // itself.
        ToggleCommand = new RelayCommand(ToggleAsync, () => !IsBusy && !WireGuardMissing && HasConfig && IsAuthenticated && !ShowTotpGate);
        ImportCommand = new RelayCommand(ImportConfig);
        RefreshStatsCommand = new RelayCommand(RefreshStatsAsync, () => IsConnected);
        OpenLogCommand = new RelayCommand(() => Logger.Info("log path: " + Logger.FilePath));
        ProvisionCommand = new RelayCommand(async () => await TryProvisionAsync(), () => IsAuthenticated);
        CheckUpdateCommand = new RelayCommand(CheckUpdateAsync);
        ApplyUpdateCommand = new RelayCommand(ApplyUpdateAsync, () => UpdateAvailable);

        RefreshConfigMeta();
        // InitAuthAsync and CheckUpdateAsync are started without being awaited and continue on
        // their own while construction finishes.
        InitAuthAsync();
        CheckUpdateAsync();

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += async (_, _) => await TickAsync();
        _timer.Start();
        // Runs the first tick at once instead of after one second. _tick becomes 1, so this tick
        // skips the status poll.
        _ = TickAsync();
    }

    /// <summary>
    /// Startup path: restore a stored session, provision a config if signed in without one, then
    /// auto-connect if enabled. Provisioning comes first because MaybeAutoConnectAsync returns
    /// early without a config.
    /// </summary>
    private async Task InitAuthAsync()
    {
        await _auth.ValidateStoredSessionAsync();
        if (IsAuthenticated && !HasConfig)
        {
            await TryProvisionAsync();
        }
        await MaybeAutoConnectAsync();
    }

    // ---------- commands ----------
    public RelayCommand ToggleCommand { get; }
    public RelayCommand ImportCommand { get; }
    public RelayCommand RefreshStatsCommand { get; }
    public RelayCommand OpenLogCommand { get; }
    public RelayCommand ProvisionCommand { get; }
    public RelayCommand CheckUpdateCommand { get; }
    public RelayCommand ApplyUpdateCommand { get; }

    // ---------- connection ----------
    public TunnelStatus Status
    {
        get => _status;
        // Assigning the current value does nothing. A real change raises every property derived
        // from Status and rechecks both status-dependent commands before OnStatusTransition runs.
        private set
        {
            if (_status == value) return;
            var old = _status;
            _status = value;
            Raise(nameof(Status));
            Raise(nameof(StatusText));
            Raise(nameof(StatusColor));
            Raise(nameof(IsConnected));
            Raise(nameof(ConnectButtonText));
            Raise(nameof(IsBusy));
            ToggleCommand.RaiseCanExecuteChanged();
            RefreshStatsCommand.RaiseCanExecuteChanged();
            OnStatusTransition(old, value);
        }
    }

    public bool IsConnected => Status == TunnelStatus.Running;
    /// <summary>
    /// Starting and Stopping are the only transitional states, and IsBusy disables ToggleCommand
    /// during them.
    /// </summary>
    public bool IsBusy => Status is TunnelStatus.Starting or TunnelStatus.Stopping;

    /// <summary>
    /// The server has directly confirmed our WireGuard peer + a fresh handshake
    /// (via its public endpoint = ground truth). Until this is true we do NOT
    /// claim a live tunnel.
    /// </summary>
    public bool ServerVerified
    {
        get => _serverVerified;
        private set { if (Set(ref _serverVerified, value)) { Raise(nameof(StatusText)); Raise(nameof(StatusColor)); } }
    }

    /// <summary>
    /// NotInstalled reads "Not connected" once a config exists and "No config imported" otherwise.
    /// </summary>
    public string StatusText => Status switch
    {
        TunnelStatus.Running => ServerVerified ? "Connected" : "Verifying…",
        TunnelStatus.Stopped => "Disconnected",
        TunnelStatus.Starting => "Connecting…",
        TunnelStatus.Stopping => "Disconnecting…",
        TunnelStatus.NotInstalled => HasConfig ? "Not connected" : "No config imported",
        _ => "—"
    };

    // yellow = transitional or tunnel up but not yet server-confirmed; never green on anything other than a confirmed WireGuard peer + fresh handshake
    public string StatusColor => Status switch
    {
        TunnelStatus.Running => ServerVerified ? "#16A34A" : "#F59E0B",
        TunnelStatus.Starting or TunnelStatus.Stopping => "#F59E0B",
        _ => "#64748B",
    };

    public string ConnectButtonText => Status switch
    {
        TunnelStatus.Running => "Disconnect",
        TunnelStatus.Starting => "Connecting…",
        TunnelStatus.Stopping => "Disconnecting…",
        _ => "Connect",
    };

    public string ExitIp { get => _exitIp; private set => Set(ref _exitIp, value); }

    /// <summary>
    /// Changing ExitProtected also raises ExitIpBadge, which shows its label only while the
    /// reported exit IP matches the expected one.
    /// </summary>
    public bool ExitProtected { get => _exitProtected; private set { if (Set(ref _exitProtected, value)) Raise(nameof(ExitIpBadge)); } }
    public string ExitIpBadge => ExitProtected ? "✓ SeldaNo VPS" : "";
    public string ExpectedExitIp => _settings.ExpectedExitIp;
    public string DownRate { get => _downRate; private set => Set(ref _downRate, value); }
    public string UpRate { get => _upRate; private set => Set(ref _upRate, value); }
    public string Totals { get => _totals; private set => Set(ref _totals, value); }
    public string Liveness { get => _liveness; private set => Set(ref _liveness, value); }
    public string ConnectedSinceText { get => _connectedSinceText; private set => Set(ref _connectedSinceText, value); }
    public string HandshakeText { get => _handshakeText; private set => Set(ref _handshakeText, value); }

    /// <summary>
    /// HasConfig and WireGuardMissing are read live from ConfigStore and Paths, so code that
    /// imports a config must raise HasConfig itself.
    /// </summary>
    public bool HasConfig => ConfigStore.HasConfig;
    public bool WireGuardMissing => !Paths.WireGuardInstalled;
    public string CfgEndpoint { get => _cfgEndpoint; private set => Set(ref _cfgEndpoint, value); }
    public string CfgAddress { get => _cfgAddress; private set => Set(ref _cfgAddress, value); }
    public string CfgAllowed { get => _cfgAllowed; private set => Set(ref _cfgAllowed, value); }
    public string CfgDns { get => _cfgDns; private set => Set(ref _cfgDns, value); }

    public bool AutoConnect
    {
        get => _autoConnect;
        // Persists to settings at once, but only when the value actually changes.
        set { if (Set(ref _autoConnect, value)) { _settings.AutoConnect = value; _settings.Save(); } }
    }

    public bool StartOnLogin
    {
        get => _startOnLogin;
        set { if (Set(ref _startOnLogin, value)) AppSettings.SetStartOnLogin(value); }
    }

    /// <summary>
    /// Rereads the log file tail on every get; TickAsync raises it each second so a bound log view
    /// refreshes.
    /// </summary>
    public string LogText => Logger.ReadFileTail();
    public string LogFilePath => Logger.FilePath;

    // =================================================================
    // polling + honest verification
    // =================================================================
    private async Task TickAsync()
    {
        _tick++;
        // adapter throughput ~ live-ish speed; scoped to our tunnel adapter.
        var t = _monitor.SampleThroughput(_settings.TunnelName);
        DownRate = StatusMonitor.FormatRate(t.DownBps);
        UpRate = StatusMonitor.FormatRate(t.UpBps);
        // When the tunnel adapter is absent the totals keep their last text rather than resetting.
        if (t.AdapterPresent)
        {
            Totals = "↓ " + StatusMonitor.FormatBytes(t.TotalRx) + "   ↑ " + StatusMonitor.FormatBytes(t.TotalTx);
        }

        // connection state + service query run off the UI thread every other
        // tick; the throughput UI above always refreshes.
        if (_tick % 2 == 0)
        {
            // The status query runs on a worker thread. The result is assigned through the Status
            // setter, which may trigger OnStatusTransition.
            Status = await Task.Run(() => TunnelController.GetStatus(_settings.TunnelName));
        }

        if (_connectedSince is { } since)
        {
            var span = DateTime.Now - since;
            // Hours come from TotalHours, so runs longer than a day keep counting: 26 h 5 min 3 s
            // shows as 26:05:03.
            ConnectedSinceText = $"Connected for {(int)span.TotalHours:00}:{span.Minutes:00}:{span.Seconds:00}";
        }
        else ConnectedSinceText = "";

        // server-verified liveness (slow cadence): direct ping + peer query.
        if (IsConnected && _tick % 4 == 0)
        {
            await _monitor.PingAsync(_settings.ServerVpnIp);
            var ps = await _auth.VerifyPeerAsync(_settings.VerifyUrl, _settings.DeviceId);
            // A null reply leaves ServerVerified and Liveness unchanged, so one failed query does
            // not downgrade a verified tunnel.
            if (ps is not null)
            {
                ServerVerified = ps.Handshake;
                // With a handshake age of 7 the text reads "Verified · server confirmed handshake
                // 7s ago"; with no age the generic verified text is used.
                Liveness = !ps.Handshake ? "Waiting for the server to confirm your handshake…"
                         : ps.LastHandshakeSecs is int s ? $"Verified · server confirmed handshake {s}s ago"
                         : "Verified · server confirms your tunnel";
            }
        }
        else if (!IsConnected && Status != TunnelStatus.Stopping)
        {
            // Stopping is excluded, so readings stay visible during a disconnect that may still be
            // cancelled at UAC. Any other non-running state clears verification.
            Liveness = "—";
            if (ServerVerified) ServerVerified = false;
        }

        // Right after connect, with no address known yet, ticks 3, 6 and 9 query again; otherwise
        // the address is refreshed every 10 ticks.
        if (_tick % 10 == 0 || (IsConnected && _tick % 3 == 0 && ExitIp == "—"))
        {
            if (await _monitor.GetExitIpAsync() is { } ip)
            {
                ExitIp = ip;
                // Exact ordinal match against the configured address; any other string, including
                // one formatted differently, counts as unprotected.
                ExitProtected = string.Equals(ip, _settings.ExpectedExitIp, StringComparison.Ordinal);
            }
        }

        // wg handshake age
        if (_monitor.ReadDetailedStats()?.LastHandshake is { } hs)
        {
            var age = DateTimeOffset.Now - hs;
            // Age is truncated to whole seconds: 0.4 s reads "just now" and 12.7 s reads "12s
            // ago". When no handshake is reported the previous text stays.
            HandshakeText = age.TotalSeconds < 1 ? "just now" : $"{(int)age.TotalSeconds}s ago";
        }
        Raise(nameof(LogText));
    }

    /// <summary>
    /// Runs from the Status setter on each real change. The branches depend on the new state and on
    /// whether _connectedSince is set, not on the old state.
    /// </summary>
    private void OnStatusTransition(TunnelStatus was, TunnelStatus now)
    {
        // Stopping still counts as connected until the tunnel is really down, so a cancelled
        // disconnect neither notifies nor restarts the connected timer and verification.
        if (now == TunnelStatus.Running && _connectedSince is null)
        {
            _connectedSince = DateTime.Now;
            ServerVerified = false; // will be set only by server-side corroboration
            // Started without being awaited, so the Status setter returns at once.
            _ = VerifyBurstAsync();
        }
        else if (now is not (TunnelStatus.Running or TunnelStatus.Stopping) && _connectedSince is not null)
        {
            // The disconnect notice fires only when a connected tunnel goes down, not for Starting
            // to Stopped after a failed connect.
            _connectedSince = null;
            ExitProtected = false;
            ServerVerified = false;
            Notify?.Invoke("PelteLix disconnected", "Direct connection restored.");
        }
        StateChanged?.Invoke(now);
    }

    /// <summary>
    /// Right after connect, repeatedly try to get server-side corroboration. We
    /// only declare "verified" when the server reports our peer with a
    /// fresh handshake.
    /// </summary>
    private async Task VerifyBurstAsync()
    {
        // At most 8 rounds with 1.5 s pauses, about 10.5 s of waiting plus network time. It stops
        // early if the tunnel drops or a regular tick has already verified it.
        for (int i = 0; i < 8 && IsConnected && !ServerVerified; i++)
        {
            await _monitor.PingAsync(_settings.ServerVpnIp);
            var ps = await _auth.VerifyPeerAsync(_settings.VerifyUrl, _settings.DeviceId);
            if (ps?.Handshake == true)
            {
                ServerVerified = true;
                Liveness = ps.LastHandshakeSecs is int s ? $"Verified · server confirmed handshake {s}s ago" : "Verified · server confirms your tunnel";
                // This connected notice comes only from the burst, so a tunnel that TickAsync
                // verifies later gets no notification.
                Notify?.Invoke("PelteLix connected",
                    "Verified — your traffic now exits via " + _settings.ExpectedExitIp + ".");
                return;
            }
            await Task.Delay(1500);
        }
    }

    // =================================================================
    // auth + login + 2FA
    // =================================================================
    public bool IsAuthenticated => _auth.IsAuthenticated;
    public bool ShowLogin => !_auth.IsAuthenticated;
    /// <summary>
    /// Uses the user name and falls back to the email when the name is null.
    /// </summary>
    public string AccountLabel => _auth.IsAuthenticated ? "Signed in as " + (_auth.UserName ?? _auth.UserEmail) : "";

    public string Email { get => _email; set => Set(ref _email, value); }
    public string MfaCode { get => _mfaCode; set => Set(ref _mfaCode, value); }
    public bool IsSigningIn { get => _isSigningIn; private set => Set(ref _isSigningIn, value); }
    public string LoginError { get => _loginError; private set => Set(ref _loginError, value); }
    /// <summary>
    /// ShowCredentialStage is derived, so it is raised whenever the stage flips.
    /// </summary>
    public bool IsMfaStage { get => _isMfaStage; private set { if (Set(ref _isMfaStage, value)) Raise(nameof(ShowCredentialStage)); } }
    public bool ShowCredentialStage => !_isMfaStage;
    public bool MfaSetup { get => _mfaSetup; private set => Set(ref _mfaSetup, value); }
    public string MfaManualKey { get => _mfaManualKey; private set => Set(ref _mfaManualKey, value); }
    public string MfaRecoveryText { get => _mfaRecoveryText; private set => Set(ref _mfaRecoveryText, value); }

    public async Task<bool> SignInAsync(string email, string password)
    {
        // The lockout is checked before input validation, so even a blank form reports the
        // remaining wait.
        if (LoginLocked) { LoginError = $"Too many attempts — wait {LockoutSecondsLeft}s."; return false; }
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
        {
            LoginError = "Enter your SeldaNo email and password.";
            return false;
        }
        // IsSigningIn is reset in the finally block even when a call throws.
        IsSigningIn = true;
        LoginError = "";
        try
        {
            // The email is trimmed for both the request and the saved LastEmail; the password is
            // sent as entered.
            var ok = ApplyAuthResult(await _auth.LoginAsync(email.Trim(), password), email.Trim());
            // Reaching the MFA step counts as success for the lockout counter. On a fifth failure
            // the lockout message replaces the error set by ApplyAuthResult.
            RegisterLoginAttempt(ok || IsMfaStage);
            if (ok)
            {
                if (!HasConfig) await TryProvisionAsync();
            }
            return ok;
        }
        finally { IsSigningIn = false; }
    }

    // brute-force guard: 5 consecutive failures → 30s lockout, doubling to a
    // 5-minute ceiling; successful login (or MFA challenge) resets the counter.
    public bool LoginLocked => DateTime.UtcNow < _lockoutUntilUtc;
    /// <summary>
    /// Truncated to whole seconds and never negative once the deadline has passed.
    /// </summary>
    public int LockoutSecondsLeft => Math.Max(0, (int)(_lockoutUntilUtc - DateTime.UtcNow).TotalSeconds);

    private void RegisterLoginAttempt(bool ok)
    {
        if (ok) { _failedLogins = 0; return; }
        _failedLogins++;
        if (_failedLogins >= 5)
        {
            // Worked values: the 5th failure waits 30 s, the 6th 60, the 7th 120, the 8th 240, and
            // the 9th and later 300 (480 capped). The counter is not reset when a lockout expires,
            // so the next failure waits longer.
            var wait = Math.Min(300, 30 * (1 << Math.Min(4, _failedLogins - 5)));
            _lockoutUntilUtc = DateTime.UtcNow.AddSeconds(wait);
            LoginError = $"Too many failed attempts — locked for {wait}s.";
        }
    }

    /// <summary>
    /// Second sign-in step, which needs the ticket stored by ApplyAuthResult. Failures here do not
    /// touch the lockout counter.
    /// </summary>
    public async Task<bool> SubmitMfaAsync(string code)
    {
        if (string.IsNullOrWhiteSpace(_mfaTicket))
        {
            LoginError = "Session expired — sign in again.";
            IsMfaStage = false;
            return false;
        }
        IsSigningIn = true;
        LoginError = "";
        try
        {
            // _pendingEmail is passed so a successful code saves the address from the first step.
            var ok = ApplyAuthResult(await _auth.SubmitMfaAsync(_mfaTicket, code.Trim()), _pendingEmail);
            if (ok && !HasConfig) await TryProvisionAsync();
            return ok;
        }
        finally { IsSigningIn = false; }
    }

    public async Task SignOutAsync()
    {
        // never leave a logged-out client with a live tunnel
        if (IsConnected)
        {
            // Stopping is set before the disconnect call, so the UI shows the transition while the
            // prompt is open.
            Status = TunnelStatus.Stopping;
            // A cancelled UAC prompt leaves the tunnel up, so the sign-out is abandoned.
            if (await TunnelController.DisconnectAsync() == TunnelController.UacDeclined)
            {
                Status = TunnelStatus.Running;
                Logger.Warn("sign-out cancelled at UAC");
                return;
            }
            // Refreshes readings after the disconnect and before the session is cleared.
            await TickAsync();
        }
        await _auth.SignOutAsync();
        // The MFA stage and inputs are reset so a later sign-in starts at the credential form.
        IsMfaStage = false;
        MfaCode = "";
        LoginError = "";
    }

    /// <summary>
    /// Maps an AuthResult onto the form state. It returns true only on full success, so an MFA
    /// challenge returns false while switching to the code stage.
    /// </summary>
    private bool ApplyAuthResult(AuthResult r, string email)
    {
        if (r.Success)
        {
            _settings.LastEmail = email;
            _settings.Save();
            IsMfaStage = false;
            MfaCode = "";
            LoginError = "";
            return true;
        }
        if (r.MfaRequired)
        {
            // A missing ticket is stored as empty, which makes SubmitMfaAsync ask for a fresh
            // sign-in.
            _mfaTicket = r.Ticket ?? "";
            _pendingEmail = email;
            MfaSetup = r.SetupRequired;
            MfaManualKey = r.ManualKey ?? "";
            // Recovery codes are joined with three spaces on one line: two codes A and B give
            // "Save these recovery codes:  A   B".
            MfaRecoveryText = (r.RecoveryCodes?.Length ?? 0) > 0
                ? "Save these recovery codes:  " + string.Join("   ", r.RecoveryCodes!)
                : "";
            LoginError = r.SetupRequired
                ? "Multi-factor setup required — add the key below to your authenticator, then enter the 6-digit code."
                : "Enter the 6-digit code from your authenticator app.";
            IsMfaStage = true;
            return false;
        }
        LoginError = r.Error ?? "Sign-in failed.";
        return false;
    }

    // ---------- auto-provision ----------
    public string ProvisionStatus { get => _provisionStatus; private set => Set(ref _provisionStatus, value); }

    /// <summary>
    /// If signed in but no tunnel config exists on this machine, fetch it from
    /// the per-device endpoint using the session token and import it. The import UI
    /// is a fallback only.
    /// </summary>
    public async Task<bool> TryProvisionAsync()
    {
        // An existing config counts as success and clears any earlier message; a signed-out user
        // gets false with no message.
        if (HasConfig) { ProvisionStatus = ""; return true; }
        if (!IsAuthenticated) return false;

        ProvisionStatus = "Configuring your VPN…";
        var text = await _auth.FetchProvisionedConfigAsync(_settings.ProvisionUrl, _settings.DeviceId);
        // Null, empty or whitespace text from the endpoint counts as failure and points the user
        // to manual import.
        if (string.IsNullOrWhiteSpace(text))
        {
            ProvisionStatus = "Couldn't auto-configure — import a config in the Tunnel tab.";
            return false;
        }
        try
        {
            // The imported metadata refreshes the Cfg fields. HasConfig and StatusText are raised
            // because they read ConfigStore live, and ToggleCommand is rechecked because it
            // depends on HasConfig.
            var meta = ConfigStore.ImportText(text, "provisioned");
            RefreshConfigMeta(meta);
            Raise(nameof(HasConfig));
            Raise(nameof(StatusText));
            ToggleCommand.RaiseCanExecuteChanged();
            ProvisionStatus = "VPN configured — click Connect.";
            return true;
        }
        catch (Exception ex)
        {
            // Import errors go into ProvisionStatus instead of being thrown, so callers only see
            // false.
            ProvisionStatus = "Config error: " + ex.Message;
            return false;
        }
    }

    // =================================================================
    // updates
    // =================================================================
    public bool UpdateAvailable { get => _updateAvailable; private set { if (Set(ref _updateAvailable, value)) ApplyUpdateCommand.RaiseCanExecuteChanged(); } }
    public string UpdateStatus { get => _updateStatus; private set => Set(ref _updateStatus, value); }
    public double UpdateProgress { get => _updateProgress; private set => Set(ref _updateProgress, value); }
    public bool UpdateInProgress { get => _updateInProgress; private set => Set(ref _updateInProgress, value); }
    public string AppVersionText => "PelteLix v" + UpdateService.CurrentVersionText;

    public async Task CheckUpdateAsync()
    {
        UpdateStatus = "Checking for updates…";
        // A null result leaves no pending update and is reported as up to date.
        var info = await UpdateService.CheckAsync(_settings.UpdateManifestUrl);
        _pendingUpdate = info;
        UpdateAvailable = info is not null;
        UpdateStatus = info is not null
            ? $"Update available: v{info.Version} (you have v{UpdateService.CurrentVersionText})"
            : "You're up to date (v" + UpdateService.CurrentVersionText + ").";
    }

    public async Task ApplyUpdateAsync()
    {
        if (_pendingUpdate is null) return;
        UpdateInProgress = true;
        UpdateProgress = 0;
        // Progress<T> posts each report to the synchronization context current when it is created;
        // a report of 0.42 shows as 42 percent.
        var installer = await UpdateService.DownloadAsync(_pendingUpdate, new Progress<double>(p =>
        {
            UpdateProgress = p;
            UpdateStatus = $"Downloading v{_pendingUpdate.Version}… {p:P0}";
        }));
        // A null path means download or verification failed. The pending update is kept, so the
        // command can be run again.
        if (installer is null)
        {
            UpdateInProgress = false;
            UpdateStatus = "Update failed (download/verify). Try again.";
            return;
        }
        UpdateStatus = "Installing update — the app will restart…";
        try
        {
            // Shell execute launches the installer as a separate process, and the app shuts down
            // after a 400 ms pause. If launching throws, the app stays up and shows the error.
            Process.Start(new ProcessStartInfo { FileName = installer, UseShellExecute = true });
            await Task.Delay(400);
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            UpdateInProgress = false;
            UpdateStatus = "Couldn't start the installer: " + ex.Message;
        }
    }

    // =================================================================
    // app-level TOTP gate: enrollment and verification of a 6-digit code
    // from an authenticator app.
    // =================================================================

    public bool ShowTotpGate => false;
    /// <summary>
    /// The setup view or the verify view is chosen by whether TotpStore already holds a secret.
    /// </summary>
    public bool TotpGateSetup => ShowTotpGate && !TotpStore.IsEnabled;
    public bool TotpGateVerify => ShowTotpGate && TotpStore.IsEnabled;
    public string TotpStatus { get => _totpStatus; private set => Set(ref _totpStatus, value); }
    public string SetupKeyDisplay { get => _setupKeyDisplay; private set => Set(ref _setupKeyDisplay, value); }
    public BitmapImage? SetupQr { get => _setupQr; private set => Set(ref _setupQr, value); }

    /// <summary>Generate a fresh secret + matching QR (first-time setup only).</summary>
    public void PrepareTotpSetup()
    {
        // Repeat calls keep the pending secret, so the QR on screen stays valid until enrollment
        // finishes.
        if (_setupSecret is not null) return;
        _setupSecret = TotpService.GenerateSecret(20);
        SetupKeyDisplay = TotpService.FormatSecret(_setupSecret);
        // The account label in the authenticator falls back to "vpn" when the email is unknown.
        var email = _auth.UserEmail ?? "vpn";
        SetupQr = MakeQr(TotpService.OtpAuthUri(_setupSecret, email, "PelteLix"));
        TotpStatus = "";
    }

    /// <summary>
    /// Follow-up after sign-in, started from OnAuthChanged without being awaited; failures are
    /// logged instead of propagating.
    /// </summary>
    private async Task OnAuthenticatedAsync()
    {
        try
        {
            if (!HasConfig) await TryProvisionAsync();
            await MaybeAutoConnectAsync();
        }
        catch (Exception ex) { Logger.Warn("post-auth setup failed: " + ex.Message); }
    }

    /// <summary>Confirm first-time enrollment by checking a code against the un-stored secret.</summary>
    public async Task<bool> ConfirmTotpSetupAsync(string code)
    {
        // Without a pending secret, one is generated and the call fails, so the user scans the new
        // QR first.
        if (_setupSecret is null) { PrepareTotpSetup(); return false; }
        if (!TotpService.Validate(_setupSecret, code, 1))
        {
            TotpStatus = "That code didn't match — check your phone's time and try again.";
            return false;
        }
        // The secret is saved only after a code shows the authenticator holds it; the in-memory
        // copy and the QR are then cleared.
        TotpStore.Save(_setupSecret);
        _setupSecret = null; SetupQr = null; SetupKeyDisplay = "";
        await PassGateAsync();
        return true;
    }

    /// <summary>Verify a code against the stored secret (±1 step window).</summary>
    public async Task<bool> SubmitTotpCodeAsync(string code)
    {
        var secret = TotpStore.Load();
        // With no stored secret, the gate flag is reset and the gate properties are raised so the
        // view switches to setup.
        if (secret is null) { _totpPassed = false; RaiseGate(); return false; }
        if (!TotpService.Validate(secret, code, 1))
        {
            TotpStatus = "Incorrect code — try again.";
            return false;
        }
        await PassGateAsync();
        return true;
    }

    /// <summary>
    /// The gate is lifted and ToggleCommand rechecked first, then a config is provisioned if
    /// needed, then auto-connect runs, since it requires both.
    /// </summary>
    private async Task PassGateAsync()
    {
        _totpPassed = true;
        TotpStatus = "";
        RaiseGate();
        if (!HasConfig) await TryProvisionAsync();
        await MaybeAutoConnectAsync();
    }

    private void RaiseGate()
    {
        Raise(nameof(ShowTotpGate));
        Raise(nameof(TotpGateSetup));
        Raise(nameof(TotpGateVerify));
        ToggleCommand.RaiseCanExecuteChanged();
    }

    // post-gate: auto-connect when enabled, never under an already-live
    // tunnel — the toggle button stays the manual truth
    private async Task MaybeAutoConnectAsync()
    {
        // Reads the live tunnel state instead of Status. Status may still be Unknown early on,
        // because ticks poll it only on even counts.
        if (!_settings.AutoConnect) return;
        if (!IsAuthenticated || !HasConfig || ShowTotpGate) return;
        if (TunnelController.GetStatus(_settings.TunnelName) == TunnelStatus.Running) return;
        Logger.Info("auto-connect: 2FA cleared, connecting");
        // ToggleAsync repeats the auth, WireGuard and config checks and shows a message if any of
        // them fails.
        await ToggleAsync();
    }

    /// <summary>
    /// Renders the text as a QR PNG at error correction level Q with 8 pixels per module and loads
    /// it into a frozen BitmapImage. OnLoad caching lets the memory stream be disposed after
    /// EndInit, and freezing lets other threads use the image. Any failure is logged and returns
    /// null.
    /// </summary>
    private static BitmapImage? MakeQr(string text)
    {
        try
        {
            using var gen = new QRCoder.QRCodeGenerator();
            using var data = gen.CreateQrCode(text, QRCoder.QRCodeGenerator.ECCLevel.Q);
            var png = new QRCoder.PngByteQRCode(data).GetGraphic(8);
            var img = new BitmapImage();
            using var ms = new System.IO.MemoryStream(png);
            img.BeginInit(); img.CacheOption = BitmapCacheOption.OnLoad; img.StreamSource = ms; img.EndInit(); img.Freeze();
            return img;
        }
        catch (Exception ex) { Logger.Warn("QR generation failed: " + ex.Message); return null; }
    }

    public string InstallLocation
    {
        get
        {
            // Falls back to "—" when the process path is null or cannot be read.
            try { return System.IO.Path.GetDirectoryName(Environment.ProcessPath) ?? "—"; }
            catch { return "—"; }
        }
    }

    // auth auto-login / auto-logout: keep the UI in step with the
    // token store. A cloud logout, a stash expiry, or the Sign out command drops us
    // back to the login stage; a silent auto-restore lifts us straight into the app.
    // Fires off a worker thread, so every UI bit hops to the WPF dispatcher.
    private void OnAuthChanged()
    {
        // On sign-out _totpPassed is cleared. On sign-in the flag makes the follow-up run once,
        // even if StateChanged fires repeatedly.
        void Apply()
        {
            if (!_auth.IsAuthenticated) _totpPassed = false;
            else if (!_totpPassed) { _totpPassed = true; _ = OnAuthenticatedAsync(); }
            Raise(nameof(IsAuthenticated));
            Raise(nameof(ShowLogin));
            Raise(nameof(AccountLabel));
            Raise(nameof(StatusText));
            RaiseGate();              // re-route MainWindow between login and app
        }
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Invoke is synchronous, so the worker thread waits until the UI has been updated; with no
        // application dispatcher, Apply runs inline.
        if (dispatcher is not null && !dispatcher.CheckAccess()) dispatcher.Invoke(Apply);
        else Apply();
    }

    // ---------- actions ----------
    public async Task ToggleAsync()
    {
        if (ShowTotpGate) return; // no tunnel verbs while the user hasn't proved MFA this session
        if (!IsAuthenticated)
        {
            ShowMessage?.Invoke("Sign in required", "Sign in with your SeldaNo account to connect.");
            return;
        }
        if (WireGuardMissing)
        {
            ShowMessage?.Invoke("WireGuard required",
                "WireGuard for Windows is not installed. Install it, then try again.");
            return;
        }
        if (!HasConfig)
        {
            ShowMessage?.Invoke("No config", "Import your PelteLix configuration first (Settings → Import config).");
            return;
        }

        // IsConnected reflects the last polled Status, so this branch follows what the UI shows.
        if (IsConnected)
        {
            Status = TunnelStatus.Stopping;
            // A declined UAC prompt leaves the tunnel up, so Stopping is cleared back to Running.
            if (await TunnelController.DisconnectAsync() == TunnelController.UacDeclined)
            {
                Status = TunnelStatus.Running;
                Logger.Warn("disconnect cancelled at UAC");
            }
        }
        else
        {
            Status = TunnelStatus.Starting;
            var rc = await TunnelController.ConnectAsync();
            // A declined prompt restores Stopped. Other non-zero codes show the controller's
            // stored error, or the numeric code when it has none.
            if (rc == TunnelController.UacDeclined)
            {
                Status = TunnelStatus.Stopped;
                Logger.Warn("connect cancelled at UAC");
            }
            else if (rc != 0)
            {
                var reason = TunnelController.ReadConnectError() ?? $"WireGuard returned code {rc}.";
                ShowMessage?.Invoke("Couldn't connect", reason);
            }
        }
        // A tick after either branch refreshes the readings; the status itself is re-read only
        // when the tick count is even.
        await TickAsync();
    }

    public void ImportConfig()
    {
        // A missing picker or a cancelled dialog gives no path, and the import is skipped.
        var path = FilePicker?.Invoke();
        if (string.IsNullOrWhiteSpace(path)) return;
        try
        {
            // Import errors appear in a message box. On success the same raise sequence as in
            // provisioning runs, followed by a confirmation showing the endpoint.
            var meta = ConfigStore.Import(path);
            RefreshConfigMeta(meta);
            Raise(nameof(HasConfig));
            Raise(nameof(StatusText));
            ToggleCommand.RaiseCanExecuteChanged();
            ShowMessage?.Invoke("Config imported",
                "PelteLix is ready.\nEndpoint: " + meta.Endpoint + "\nClick Connect to start.");
        }
        catch (Exception ex)
        {
            ShowMessage?.Invoke("Import failed", ex.Message);
        }
    }

    public async Task RefreshStatsAsync()
    {
        // Asks the controller to refresh its stats, then runs a tick so the new numbers appear at
        // once.
        await TunnelController.RefreshStatsAsync();
        await TickAsync();
    }

    /// <summary>
    /// Without a config the Cfg fields keep their current values; when no metadata is passed, it is
    /// read from ConfigStore.
    /// </summary>
    private void RefreshConfigMeta(TunnelMeta? meta = null)
    {
        if (!ConfigStore.HasConfig) return;
        meta ??= ConfigStore.GetMeta();
        CfgEndpoint = meta.Endpoint;
        CfgAddress = meta.Address;
        CfgAllowed = meta.AllowedIps;
        CfgDns = meta.Dns;
    }
}
