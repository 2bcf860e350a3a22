/*
 * Drives a login screen with three ways in: a one-time code sent to an e-mail address or a
 * Telegram phone number, a browser-based Google sign-in that is polled until it settles, and
 * restoring a saved session. All network work goes through the authentication use case, while this
 * class holds the UI state: the busy flag, the code-sent flag, the resend countdown, and the error
 * and status text. Each command's availability is recomputed whenever that state changes. In the
 * code flow, SendCodeCommand must succeed and set IsCodeSent before LoginCommand is enabled. Every
 * successful path ends by raising LoginSuccessful.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;
using TelroRex.Core.Application.Ports;
using TelroRex.Core.Application.UseCases;
using TelroRex.Core.Domain.Entities;
using TelroRex.Services;
using Microsoft.Extensions.Logging;
using Application = System.Windows.Application;

namespace TelroRex.ViewModels;

/// <summary>
/// ViewModel for the login window.
/// Handles email/code authentication flow with language selection.
/// </summary>
public sealed class LoginViewModel : ViewModelBase
{
    /// <summary>
    /// The Google token source is created with this timeout, so the start call and the polling loop
    /// are both cancelled after three minutes. The cancellation handler compares elapsed time
    /// against it to tell a timeout from other cancellations.
    /// </summary>
    private static readonly TimeSpan GoogleSignInTimeout = TimeSpan.FromMinutes(3);

    private readonly AuthenticateUserUseCase _authenticateUseCase;
    private readonly ILanguagePreferenceStorage _languageStorage;
    private readonly ILocalizationManager _localizationManager;
    private readonly ILogger<LoginViewModel> _logger;
    /// <summary>
    /// A DispatcherTimer raises Tick on the UI thread, so its handler can change bound properties
    /// directly. It runs only while a resend cooldown is counting down.
    /// </summary>
    private readonly DispatcherTimer _resendTimer;

    private string _email = string.Empty;
    private string _password = string.Empty;
    private string _code = string.Empty;
    private bool _rememberMe = true; // Default to true for persistent login
    private bool _isLoggingIn;
    private bool _isCodeSent;
    private int _resendCountdownSeconds;
    private string _loginButtonText = "Login";
    private string? _errorMessage;
    private string? _autoLoginStatus;
    /// <summary>
    /// Stays "en" unless LoadSavedLanguageAsync finds a non-blank stored value.
    /// </summary>
    private string _selectedLanguage = "en";
    private IReadOnlyList<Language> _availableLanguages = Language.GetAllLanguages();
    /// <summary>
    /// The same Email field holds the phone number when Telegram is selected.
    /// </summary>
    private AuthMethod _selectedAuthMethod = AuthMethod.Email;
    /// <summary>
    /// Non-null only while a Google sign-in attempt is running. The finally block of that attempt
    /// disposes it and sets it back to null.
    /// </summary>
    private CancellationTokenSource? _googleSignInCts;

    private const string TelegramBotUrl = "https://t.me/example_login_bot";

    /// <summary>
    /// Constructor for DI container and manual instantiation.
    /// </summary>
    public LoginViewModel(
        AuthenticateUserUseCase authenticateUseCase,
        ILanguagePreferenceStorage languageStorage,
        ILocalizationManager localizationManager,
        ILogger<LoginViewModel> logger)
    {
        _authenticateUseCase = authenticateUseCase ?? throw new ArgumentNullException(nameof(authenticateUseCase));
        _languageStorage = languageStorage ?? throw new ArgumentNullException(nameof(languageStorage));
        _localizationManager = localizationManager ?? throw new ArgumentNullException(nameof(localizationManager));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        _resendTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        // Each tick lowers the countdown by one and stops the timer once it is already at zero.
        _resendTimer.Tick += OnResendTimerTick;

        // The CanExecute predicates read plain properties, so every setter that affects them has
        // to call NotifyCanExecuteChanged itself.
        LoginCommand = new AsyncRelayCommand(ExecuteLoginAsync, CanExecuteLogin);
        SendCodeCommand = new AsyncRelayCommand(ExecuteSendCodeAsync, CanExecuteSendCode);
        GoogleLoginCommand = new AsyncRelayCommand(ExecuteGoogleLoginAsync, CanExecuteGoogleLogin);
        ChangeEmailCommand = new RelayCommand(ExecuteChangeEmail);
        OpenTelegramBotCommand = new RelayCommand(ExecuteOpenTelegramBot);
        UseEmailAuthCommand = new RelayCommand(() => SelectedAuthMethod = AuthMethod.Email);
        UseTelegramAuthCommand = new RelayCommand(() => SelectedAuthMethod = AuthMethod.Telegram);

        // This call is not awaited, so the constructor returns before the stored language arrives.
        // Exceptions are caught inside the method. A value that does arrive goes through the
        // SelectedLanguage setter, which saves it again and switches the culture.
        LoadSavedLanguageAsync();
    }

    /// <summary>
    /// User's email address.
    /// </summary>
    public string Email
    {
        get => _email;
        set
        {
            // The notifications below are raised even when Set reports no change. Both the send
            // and login predicates test Email, so both are re-evaluated.
            Set(ref _email, value);
            // CodeDestinationText is computed from Email, so its change is raised here too.
            OnPropertyChanged(nameof(CodeDestinationText));
            SendCodeCommand.NotifyCanExecuteChanged();
            LoginCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// User's password.
    /// </summary>
    public string Password
    {
        get => _password;
        set
        {
            Set(ref _password, value);
            LoginCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// 6-digit authentication code.
    /// </summary>
    public string Code
    {
        get => _code;
        set
        {
            // CanExecuteLogin does not check the code's format, so this only matters for the busy
            // and code-sent checks. ExecuteLoginAsync validates the digits itself.
            Set(ref _code, value);
            LoginCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Selected language code.
    /// </summary>
    public string SelectedLanguage
    {
        get => _selectedLanguage;
        set
        {
            // Runs only on a real change. The save is not awaited and logs its own failures, so
            // the culture switches before the write finishes.
            if (Set(ref _selectedLanguage, value))
            {
                // Save to storage
                _ = SaveLanguageAsync(value);

                // Switch UI language immediately
                _localizationManager.SetCulture(value);
            }
        }
    }
    /// <summary>
    /// Available languages for localization.
    /// </summary>
    public IReadOnlyList<Language> AvailableLanguages
    {
        get => _availableLanguages;
        private set => Set(ref _availableLanguages, value);
    }

    /// <summary>
    /// Selected authentication method.
    /// </summary>
    public AuthMethod SelectedAuthMethod
    {
        get => _selectedAuthMethod;
        set
        {
            // Changing the method restarts the code flow: the error clears, IsCodeSent resets and
            // any typed code is dropped, so a new code must be requested on the new channel. Email
            // is kept. The computed properties below depend on the method and have no setters of
            // their own, so their changes are raised here.
            if (Set(ref _selectedAuthMethod, value))
            {
                ErrorMessage = null;
                IsCodeSent = false;
                Code = string.Empty;

                OnPropertyChanged(nameof(IsEmailAuth));
                OnPropertyChanged(nameof(IsTelegramAuth));
                OnPropertyChanged(nameof(IdentityLabel));
                OnPropertyChanged(nameof(IdentityPlaceholder));
                OnPropertyChanged(nameof(CodeDestinationText));

                SendCodeCommand.NotifyCanExecuteChanged();
                LoginCommand.NotifyCanExecuteChanged();
                GoogleLoginCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public bool IsEmailAuth => SelectedAuthMethod == AuthMethod.Email;

    public bool IsTelegramAuth => SelectedAuthMethod == AuthMethod.Telegram;

    /// <summary>
    /// In Telegram mode the Email box is relabelled for a phone number, e.g. "+14155552671".
    /// </summary>
    public string IdentityLabel => IsTelegramAuth ? "Phone number" : "E-mail";

    public string IdentityPlaceholder => IsTelegramAuth ? "+14155552671" : "your@email.com";

    /// <summary>
    /// Mirrors Email, whether it holds an address or a phone number, which is why the Email and
    /// SelectedAuthMethod setters raise it.
    /// </summary>
    public string CodeDestinationText => Email;

    /// <summary>
    /// Whether authentication is in progress.
    /// </summary>
    public bool IsLoggingIn
    {
        get => _isLoggingIn;
        private set
        {
            // All three command predicates test IsLoggingIn, so each is refreshed whenever it
            // flips.
            Set(ref _isLoggingIn, value);
            // CanResendCode is computed from IsLoggingIn, so its change is raised here too.
            OnPropertyChanged(nameof(CanResendCode));
            LoginCommand.NotifyCanExecuteChanged();
            SendCodeCommand.NotifyCanExecuteChanged();
            GoogleLoginCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Whether verification code was sent.
    /// </summary>
    public bool IsCodeSent
    {
        get => _isCodeSent;
        private set
        {
            // Only GoogleLoginCommand is refreshed here. LoginCommand, which also reads
            // IsCodeSent, is refreshed by ExecuteSendCodeAsync and the SelectedAuthMethod setter
            // after they change this flag.
            if (Set(ref _isCodeSent, value))
            {
                GoogleLoginCommand.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Countdown timer for code resend.
    /// </summary>
    public int ResendCountdownSeconds
    {
        get => _resendCountdownSeconds;
        // This setter does not raise CanResendCode. The timer tick and ExecuteSendCodeAsync raise
        // it after changing the countdown.
        private set => Set(ref _resendCountdownSeconds, value);
    }

    /// <summary>
    /// Indicates whether code resend is allowed.
    /// </summary>
    public bool CanResendCode => ResendCountdownSeconds == 0 && !IsLoggingIn;

    /// <summary>
    /// Whether to remember login on this device.
    /// </summary>
    public bool RememberMe
    {
        get => _rememberMe;
        set => Set(ref _rememberMe, value);
    }

    /// <summary>
    /// Error message to display.
    /// </summary>
    public string? ErrorMessage
    {
        get => _errorMessage;
        private set => Set(ref _errorMessage, value);
    }

    /// <summary>
    /// Auto-login status message to display.
    /// </summary>
    public string? AutoLoginStatus
    {
        get => _autoLoginStatus;
        private set => Set(ref _autoLoginStatus, value);
    }

    /// <summary>
    /// Login button text.
    /// </summary>
    public string LoginButtonText
    {
        get => _loginButtonText;
        private set => Set(ref _loginButtonText, value);
    }

    /// <summary>
    /// Command to execute login with code.
    /// </summary>
    public AsyncRelayCommand LoginCommand { get; }

    /// <summary>
    /// Command to send verification code.
    /// </summary>
    public AsyncRelayCommand SendCodeCommand { get; }

    /// <summary>
    /// Command to continue with Google OAuth.
    /// </summary>
    public AsyncRelayCommand GoogleLoginCommand { get; }

    /// <summary>
    /// Command to change email (reset flow).
    /// </summary>
    public IRelayCommand ChangeEmailCommand { get; }

    /// <summary>
    /// Command to open Telegram bot.
    /// </summary>
    public IRelayCommand OpenTelegramBotCommand { get; }

    /// <summary>
    /// Command to switch to Email auth.
    /// </summary>
    public IRelayCommand UseEmailAuthCommand { get; }

    /// <summary>
    /// Command to switch to Telegram auth.
    /// </summary>
    public IRelayCommand UseTelegramAuthCommand { get; }

    /// <summary>
    /// Event raised when login succeeds.
    /// </summary>
    public event EventHandler? LoginSuccessful;

    /// <summary>
    /// Selects which use-case methods the send and login commands call, and how the identity text
    /// is labelled and normalized.
    /// </summary>
    public enum AuthMethod
    {
        Email,
        Telegram
    }

    /// <summary>
    /// Requires no operation in progress, a code already sent and a non-blank identity. An empty
    /// Code still enables the button, and ExecuteLoginAsync then reports the format error.
    /// </summary>
    private bool CanExecuteLogin()
    {
        if (IsLoggingIn)
        {
            return false;
        }

        if (!IsCodeSent)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(Email))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Telegram mode only requires non-blank text, because the phone number is normalized when the
    /// code is sent. E-mail mode also requires MailAddress.TryCreate to parse the text, so "abc"
    /// keeps the button disabled.
    /// </summary>
    private bool CanExecuteSendCode()
    {
        if (IsLoggingIn)
        {
            return false;
        }

        if (!CanResendCode)
        {
            return false;
        }

        if (IsTelegramAuth)
        {
            return !string.IsNullOrWhiteSpace(Email);
        }

        return !string.IsNullOrWhiteSpace(Email)
               && System.Net.Mail.MailAddress.TryCreate(Email, out _);
    }

    /// <summary>
    /// Google sign-in is blocked while busy and once a code has been sent. ExecuteChangeEmail or
    /// switching method clears IsCodeSent and re-enables it.
    /// </summary>
    private bool CanExecuteGoogleLogin()
    {
        return !IsLoggingIn && !IsCodeSent;
    }

    /// <summary>
    /// With a 60-second cooldown, the tick that brings the count to zero still returns early, and
    /// the following tick stops the timer. Both paths refresh CanResendCode and SendCodeCommand.
    /// </summary>
    private void OnResendTimerTick(object? sender, EventArgs e)
    {
        if (ResendCountdownSeconds > 0)
        {
            ResendCountdownSeconds--;
            OnPropertyChanged(nameof(CanResendCode));
            SendCodeCommand.NotifyCanExecuteChanged();
            return;
        }

        _resendTimer.Stop();
        OnPropertyChanged(nameof(CanResendCode));
        SendCodeCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Shows a status line, asks the use case for a stored session and, on success, waits one
    /// second so the message is visible before raising LoginSuccessful. A failure or exception
    /// clears the status so the manual form shows. IsLoggingIn is not set here, so the commands
    /// stay enabled during the check. ConfigureAwait(true) resumes on the UI context for the
    /// property writes.
    /// </summary>
    public async Task TryRestoreSessionAsync()
    {
        try
        {
            AutoLoginStatus = "Checking saved session...";

            _logger.LogDebug("Attempting to restore saved session");

            // Use the shared AuthenticateUserUseCase to restore session
            var restored = await _authenticateUseCase.RestoreSessionAsync().ConfigureAwait(true);

            if (restored.IsSuccess)
            {
                _logger.LogInformation("Session restored successfully");
                AutoLoginStatus = "✓ Session restored! Logging in...";

                // Brief delay to show success message
                await Task.Delay(1000).ConfigureAwait(true);

                LoginSuccessful?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                _logger.LogDebug("No valid saved session");
                AutoLoginStatus = null;
            }

        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to restore session");
            AutoLoginStatus = null;
        }
    }

    /// <summary>
    /// The busy flag goes up before any network call, which disables every command and ignores
    /// repeat clicks. Telegram and e-mail use different use-case endpoints with the same language.
    /// Failures, whether reported in the result or thrown, are shown through SimplifyErrorMessage
    /// with a fallback text.
    /// </summary>
    private async Task ExecuteSendCodeAsync()
    {
        IsLoggingIn = true;
        ErrorMessage = null;

        if (IsTelegramAuth)
        {
            // The normalized number is written back into Email, so the user sees it and the later
            // login sends the same value. The setter also raises its notifications.
            Email = NormalizeTelegramPhone(Email);
        }

        try
        {
            _logger.LogInformation("=== Starting send code process ===");
            _logger.LogInformation("Auth method: {Method}", SelectedAuthMethod);
            _logger.LogInformation("Language: {Language}", SelectedLanguage);

            var result = IsTelegramAuth
                ? await _authenticateUseCase.SendTelegramCodeAsync(Email, SelectedLanguage).ConfigureAwait(true)
                : await _authenticateUseCase.SendCodeAsync(Email, SelectedLanguage).ConfigureAwait(true);

            _logger.LogInformation("Send code result - Success: {Success}", result.IsSuccess);

            if (result.IsSuccess)
            {
                _logger.LogInformation("✅ Code request accepted for {Method}", SelectedAuthMethod);
                IsCodeSent = true;
                // The countdown comes from the server. For example, 60 starts the timer, while 0
                // stops it so a resend is allowed at once.
                ResendCountdownSeconds = result.ResendCooldownSeconds;
                if (result.ResendCooldownSeconds > 0)
                {
                    _resendTimer.Start();
                }
                else
                {
                    _resendTimer.Stop();
                }
                OnPropertyChanged(nameof(CanResendCode));

                ErrorMessage = null;

                SendCodeCommand.NotifyCanExecuteChanged();
                LoginCommand.NotifyCanExecuteChanged();
            }
            else
            {
                _logger.LogWarning("❌ Failed to send code: {Error}", result.ErrorMessage);
                // Simplify error message for display
                ErrorMessage = SimplifyErrorMessage(result.ErrorMessage) ?? "Failed to send code. Please try again.";
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Exception during send code: {Message}", ex.Message);
            _logger.LogError(ex, "Stack trace: {StackTrace}", ex.StackTrace);
            // Simplify error message for display
            ErrorMessage = SimplifyErrorMessage(ex.Message) ?? "Failed to send code. Please check your internet connection and try again.";
        }
        finally
        {
            _logger.LogInformation("=== Send code process completed ===");
            // The finally block clears the busy flag on every outcome, and that setter refreshes
            // all three commands.
            IsLoggingIn = false;
        }
    }

    /// <summary>
    /// The IsLoggingIn guard repeats CanExecuteGoogleLogin, which covers calls that bypass the
    /// command.
    /// </summary>
    private async Task ExecuteGoogleLoginAsync()
    {
        if (IsLoggingIn)
        {
            return;
        }

        // Kill any previous flow — a stale CTS from an earlier attempt would
        // otherwise cancel a fresh click.
        _googleSignInCts?.Cancel();
        _googleSignInCts?.Dispose();

        // The token source cancels itself when the timeout elapses. startedAt is recorded so the
        // cancellation handler can tell that case apart.
        _googleSignInCts = new CancellationTokenSource(GoogleSignInTimeout);
        var cancellationToken = _googleSignInCts.Token;
        var startedAt = DateTime.UtcNow;
        IsLoggingIn = true;
        ErrorMessage = null;
        AutoLoginStatus = "Opening Google sign-in...";

        try
        {
            var startResult = await _authenticateUseCase
                .StartGoogleSignInAsync(SelectedLanguage, cancellationToken)
                .ConfigureAwait(true);

            // A missing URL or flow id counts as a failure even when IsSuccess is true. The return
            // still runs the finally block.
            if (!startResult.IsSuccess || string.IsNullOrWhiteSpace(startResult.Url) || string.IsNullOrWhiteSpace(startResult.FlowId))
            {
                ErrorMessage = startResult.ErrorMessage ?? "Failed to start Google sign-in.";
                return;
            }

            // Opens the system browser. From here on, the result arrives only by polling with the
            // flow id.
            ExternalUrlService.OpenUrl(startResult.Url);
            AutoLoginStatus = "Complete Google sign-in in your browser, then return to ValreDor.";

            // The server can set the poll interval. Zero or a negative value falls back to 1500
            // ms. RememberMe is read on every poll, so toggling it while waiting affects the poll
            // that completes.
            var pollIntervalMs = startResult.PollIntervalMs > 0 ? startResult.PollIntervalMs : 1500;
            while (!cancellationToken.IsCancellationRequested)
            {
                // Passing the token makes cancellation during the wait throw
                // OperationCanceledException, which the first catch handles.
                await Task.Delay(pollIntervalMs, cancellationToken).ConfigureAwait(true);

                var pollResult = await _authenticateUseCase
                    .PollGoogleSignInAsync(startResult.FlowId, RememberMe, cancellationToken)
                    .ConfigureAwait(true);

                // A pending result keeps the loop going, and any other result ends the flow with
                // either success or an error.
                if (!pollResult.IsPending)
                {
                    if (pollResult.IsSuccess)
                    {
                        AutoLoginStatus = null;
                        LoginSuccessful?.Invoke(this, EventArgs.Empty);
                    }
                    else
                    {
                        ErrorMessage = pollResult.ErrorMessage ?? "Google sign-in failed. Please try again.";
                    }

                    return;
                }
            }
        }
        catch (OperationCanceledException) when (_googleSignInCts?.IsCancellationRequested ?? false)
        {
            // Only a cancellation within one second of the timeout counts as a timeout. For
            // example, 2:59.5 elapsed shows the timeout message, while an earlier cancellation
            // ends without any error text.
            if (DateTime.UtcNow - startedAt >= GoogleSignInTimeout - TimeSpan.FromSeconds(1))
            {
                ErrorMessage = "Google sign-in timed out. Please try again.";
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Google sign-in failed: {Type} - {Message}", ex.GetType().Name, ex.Message);
            ErrorMessage = "Google sign-in failed. Please try again.";
        }
        finally
        {
            // The status, busy flag and token source are reset on every exit path, so the next
            // click starts clean.
            AutoLoginStatus = null;
            IsLoggingIn = false;
            _googleSignInCts?.Dispose();
            _googleSignInCts = null;
        }
    }

    private void ExecuteOpenTelegramBot()
    {
        ExternalUrlService.OpenUrl(TelegramBotUrl);
    }

    /// <summary>
    /// Returns to the identity step and keeps Email for editing. The countdown and timer are left
    /// running, so an active cooldown still applies to the next send.
    /// </summary>
    private void ExecuteChangeEmail()
    {
        IsCodeSent = false;
        Code = string.Empty;
        ErrorMessage = null;
    }

    /// <summary>
    /// Reads the field rather than the property, and returns before touching any state if a login
    /// is already running.
    /// </summary>
    private async Task ExecuteLoginAsync()
    {
        // Prevent double-click / concurrent calls
        if (_isLoggingIn)
        {
            _logger.LogWarning("Login already in progress, ignoring duplicate request");
            return;
        }

        _logger.LogInformation("=== ExecuteLoginAsync STARTED ===");
        _logger.LogInformation("Email: {Email}, IsCodeSent: {IsCodeSent}", Email, IsCodeSent);

        if (IsTelegramAuth)
        {
            // The phone number is normalized again here, since the user may have edited it after
            // the code was sent.
            Email = NormalizeTelegramPhone(Email);
        }

        IsLoggingIn = true;
        ErrorMessage = null;

        try
        {
            // Exactly six characters, all digits. "12345a" fails, and " 123456" fails on its
            // length of 7. Because the check sits inside try, the early return still runs finally.
            if (string.IsNullOrWhiteSpace(Code)
                || Code.Length != 6
                || !Code.All(char.IsDigit))
            {
                _logger.LogWarning("Invalid code format");
                ErrorMessage = "Please enter a valid 6-digit code.";
                return;
            }

            _logger.LogInformation("Attempting {Method} login", SelectedAuthMethod);

            // Execute login with code
            var result = IsTelegramAuth
                ? await _authenticateUseCase.ExecuteTelegramAsync(Email, Code, RememberMe).ConfigureAwait(true)
                : await _authenticateUseCase.ExecuteAsync(Email, Code, RememberMe).ConfigureAwait(true);
            _logger.LogInformation("Login result: IsSuccess={IsSuccess}, RequiresTwoFactor={Requires2FA}", result.IsSuccess, result.RequiresTwoFactorAuth);

            // Check if 2FA is required
            if (result.RequiresTwoFactorAuth)
            {
                _logger.LogInformation("2FA required - showing additional verification step");
                ErrorMessage = "Two-factor authentication required. Please complete the additional verification step.";
                Code = string.Empty; // Clear the email code, 2FA will be handled separately
                return;
            }

            if (result.IsSuccess)
            {
                _logger.LogInformation("Login successful - invoking LoginSuccessful event");
                // Clear sensitive data after successful login
                Code = string.Empty;
                LoginSuccessful?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                _logger.LogWarning("Login failed: {Error}", result.ErrorMessage);
                ErrorMessage = result.ErrorMessage ?? "Login failed. Please check your code.";
                // Every failure clears the code, so the user has to type it again.
                Code = string.Empty;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Login failed with exception: {Message}", ex.Message);
            _logger.LogError(ex, "Stack trace: {StackTrace}", ex.StackTrace);
            ErrorMessage = "Login failed. Please try again.";
            Code = string.Empty;
        }
        finally
        {
            // These notifications repeat the ones the IsLoggingIn setter has already raised.
            IsLoggingIn = false;
            LoginCommand.NotifyCanExecuteChanged();
            SendCodeCommand.NotifyCanExecuteChanged();
            _logger.LogInformation("=== ExecuteLoginAsync COMPLETED ===");
        }
    }

    /// <summary>
    /// Null or blank stored values are ignored, keeping "en". Assigning through the property also
    /// re-saves the value and switches the culture.
    /// </summary>
    private async Task LoadSavedLanguageAsync()
    {
        try
        {
            var savedLang = await _languageStorage.LoadLanguageAsync().ConfigureAwait(true);
            if (!string.IsNullOrWhiteSpace(savedLang))
            {
                SelectedLanguage = savedLang;
            }

        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load saved language");
        }
    }

    /// <summary>
    /// Nothing after the await touches UI state, so ConfigureAwait(false) is enough. Errors are
    /// logged and swallowed because callers do not await this method.
    /// </summary>
    private async Task SaveLanguageAsync(string languageCode)
    {
        try
        {
            await _languageStorage.SaveLanguageAsync(languageCode).ConfigureAwait(false);
            _logger.LogDebug("Language saved: {Language}", languageCode);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to save language");
        }
    }

    /// <summary>
    /// Simplifies technical error messages for user display.
    /// </summary>
    private static string? SimplifyErrorMessage(string? message)
    {
        // Returns null rather than a text so callers can substitute their own fallback.
        if (string.IsNullOrWhiteSpace(message))
        {
            return null;
        }

        // Common SSL/TLS errors
        if (message.Contains("SSL", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("TLS", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("certificate", StringComparison.OrdinalIgnoreCase))
        {
            // The checks run in order and the first match wins. "SSL connection failed" therefore
            // gets this text, not the network one.
            return "Connection error. Please check your internet connection and try again.";
        }

        // Network connectivity errors
        if (message.Contains("network", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("connection", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("timeout", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("unreachable", StringComparison.OrdinalIgnoreCase))
        {
            return "Network error. Please check your internet connection and try again.";
        }

        // HTTP/API errors
        if (message.Contains("404", StringComparison.OrdinalIgnoreCase))
        {
            return "Service unavailable. Please try again later.";
        }

        if (message.Contains("500", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("503", StringComparison.OrdinalIgnoreCase))
        {
            return "Server error. Please try again later.";
        }

        // Email-specific errors
        if (message.Contains("email", StringComparison.OrdinalIgnoreCase))
        {
            if (message.Contains("invalid", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("format", StringComparison.OrdinalIgnoreCase))
            {
                return "Invalid e-mail. Please check and try again.";
            }
        }

        // Rate limiting
        if (message.Contains("rate limit", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("too many", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("throttle", StringComparison.OrdinalIgnoreCase))
        {
            return "Too many attempts. Please wait a moment and try again.";
        }

        // If message is too long or contains technical jargon, return generic message
        if (message.Length > 100 ||
            message.Contains("inner exception", StringComparison.OrdinalIgnoreCase))
        {
            // Try to extract first sentence only
            var parts = message.Split(new[] { '.', ':', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length > 0)
            {
                var firstPart = parts[0].Trim();
                if (firstPart.Length > 0 && firstPart.Length < 150)
                {
                    return firstPart;
                }
            }
            return "Failed to send code. Please try again.";
        }

        // Short messages that match none of the categories reach the user unchanged.
        return message;
    }

    /// <summary>
    /// Blank input gives an empty string. A '+' appearing after the start keeps the digits and
    /// every '+' in place, e.g. "1 (23) +45" becomes "123+45". A leading '+' gives '+' and the
    /// digits, e.g. "+1 234-567" becomes "+1234567". A leading "00" becomes '+', e.g. "0044 12"
    /// becomes "+4412". Anything else is digits only, with no '+' added, e.g. "(123) 456" becomes
    /// "123456".
    /// </summary>
    private static string NormalizeTelegramPhone(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        var trimmed = raw.Trim();
        if (trimmed.Contains('+') && !trimmed.StartsWith('+'))
        {
            return new string(trimmed.Where(ch => char.IsDigit(ch) || ch == '+').ToArray());
        }

        var digits = new string(trimmed.Where(char.IsDigit).ToArray());
        if (string.IsNullOrEmpty(digits))
        {
            // Text with no digits at all shrinks to a lone "+" if it began with one, and otherwise
            // to an empty string.
            return trimmed.StartsWith('+') ? "+" : string.Empty;
        }

        if (trimmed.StartsWith('+'))
        {
            return "+" + digits;
        }

        if (trimmed.StartsWith("00", StringComparison.Ordinal))
        {
            var withoutDoubleZero = digits.StartsWith("00", StringComparison.Ordinal)
                ? digits[2..]
                : digits;

            return string.IsNullOrEmpty(withoutDoubleZero)
                ? "+"
                : "+" + withoutDoubleZero;
        }

        return digits;
    }
}
