/*
 * Backs the account settings tab, which has two independent parts: subscription labels and phone
 * verification. Subscription data arrives through LoadAccountInfoAsync or directly through
 * ApplySubscriptionInfo, which copy it into bindable properties, and ClearAccountInfo empties
 * those properties again. The phone commands call the account repository and share IsAccountBusy,
 * AccountError and AccountSuccess. Each phone command clears both messages before its call and
 * resets the busy flag in finally. Verification takes two steps: StartPhoneVerificationCommand
 * requests a code for PhoneInput, then VerifyPhoneCommand submits the trimmed number together with
 * PhoneCode. Logout and subscription management are handed to event subscribers, and only
 * subscription management has an external page as a fallback.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using TelroRex.Core.Application.DTOs;
using TelroRex.Core.Application.Ports;
using TelroRex.Core.Domain.Entities;
using TelroRex.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace TelroRex.ViewModels.Settings;

/// <summary>
/// Account settings tab: subscription / sign-in state and phone verification.
/// </summary>
public sealed class AccountSettingsViewModel : ViewModelBase
{
    private readonly IAccountRepository _account;
    private readonly ISubscriptionService _subscriptionService;
    private readonly IServerTimeProvider _serverTimeProvider;
    private readonly IConfiguration _configuration;
    private readonly ILogger<AccountSettingsViewModel> _logger;

    /// <summary>
    /// Raised only by LogoutCommand. The view model performs no sign-out itself, so a subscriber
    /// has to do it.
    /// </summary>
    public event EventHandler? LogoutRequested;

    /// <summary>
    /// Raised when the user clicks "Manage Subscription". When nobody handles it,
    /// the subscription management page is opened externally instead.
    /// </summary>
    public event EventHandler? ManageSubscriptionRequested;

    /// <summary>
    /// Backing fields for the subscription labels. ApplySubscriptionInfo writes them, and
    /// ClearAccountInfo resets all four together.
    /// </summary>
    private string? _accountEmail;
    private string? _accountPlanName;
    private int? _accountRemainingDays;
    private DateTime? _accountExpiryDate;

    public IRelayCommand OpenManageAccountCommand { get; }

    public AccountSettingsViewModel(
        IAccountRepository account,
        ISubscriptionService subscriptionService,
        IServerTimeProvider serverTimeProvider,
        IConfiguration configuration,
        ILogger<AccountSettingsViewModel> logger)
    {
        _account = account ?? throw new ArgumentNullException(nameof(account));
        _subscriptionService = subscriptionService ?? throw new ArgumentNullException(nameof(subscriptionService));
        _serverTimeProvider = serverTimeProvider ?? throw new ArgumentNullException(nameof(serverTimeProvider));
        _configuration = configuration!;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // Each command wraps one private Execute method. The phone commands all report through the
        // shared busy flag and message properties.
        OpenManageAccountCommand = new RelayCommand(ExecuteOpenManageAccount);
        RefreshPhoneCommand = new AsyncRelayCommand(ExecuteRefreshPhoneAsync);
        StartPhoneVerificationCommand = new AsyncRelayCommand(ExecuteStartPhoneAsync);
        VerifyPhoneCommand = new AsyncRelayCommand(ExecuteVerifyPhoneAsync);
        DeletePhoneCommand = new AsyncRelayCommand(ExecuteDeletePhoneAsync);
        LogoutCommand = new AsyncRelayCommand(ExecuteLogoutAsync);
    }

    public string? AccountEmail
    {
        get => _accountEmail;
        private set => Set(ref _accountEmail, value);
    }

    public string? AccountPlanName
    {
        get => _accountPlanName;
        private set => Set(ref _accountPlanName, value);
    }

    public int? AccountRemainingDays
    {
        get => _accountRemainingDays;
        private set => Set(ref _accountRemainingDays, value);
    }

    /// <summary>
    /// Expiry date of the subscription. May be null when unknown.
    /// </summary>
    public DateTime? AccountExpiryDate
    {
        get => _accountExpiryDate;
        private set => Set(ref _accountExpiryDate, value);
    }

    /// <summary>
    /// Pre-formatted expiry date label. Empty when no date.
    /// </summary>
    public string AccountExpiryDisplay
    {
        // Computed from the backing field and has no setter of its own, so any code that changes
        // the expiry date must raise this property's change, as ApplySubscriptionInfo and
        // ClearAccountInfo do.
        get
        {
            if (!_accountExpiryDate.HasValue)
            {
                return string.Empty;
            }

            // Formats the date as the day without a leading zero, the full month name from the
            // current culture, and a four-digit year.
            var date = _accountExpiryDate.Value.ToString("d MMMM yyyy", System.Globalization.CultureInfo.CurrentCulture);
            // The template returned for this key must contain a {0} placeholder, which receives
            // the formatted date.
            return string.Format(GetString("Settings.AccountExpiryUntil")!, date);
        }
    }

    private bool _isAccountBusy;
    public bool IsAccountBusy
    {
        get => _isAccountBusy;
        private set => Set(ref _isAccountBusy, value);
    }

    private string? _accountError;
    public string? AccountError
    {
        get => _accountError;
        private set => Set(ref _accountError, value);
    }

    private string? _accountSuccess;
    public string? AccountSuccess
    {
        get => _accountSuccess;
        private set => Set(ref _accountSuccess, value);
    }

    private string? _phoneInput;
    public string? PhoneInput
    {
        get => _phoneInput;
        set => Set(ref _phoneInput, value);
    }

    private string? _phoneCode;
    public string? PhoneCode
    {
        get => _phoneCode;
        set => Set(ref _phoneCode, value);
    }

    private string? _currentPhone;
    public string? CurrentPhone
    {
        get => _currentPhone;
        private set => Set(ref _currentPhone, value);
    }

    private bool _phoneVerified;
    public bool PhoneVerified
    {
        get => _phoneVerified;
        private set => Set(ref _phoneVerified, value);
    }

    public IAsyncRelayCommand RefreshPhoneCommand { get; }
    public IAsyncRelayCommand StartPhoneVerificationCommand { get; }
    public IAsyncRelayCommand VerifyPhoneCommand { get; }
    public IAsyncRelayCommand DeletePhoneCommand { get; }
    public IAsyncRelayCommand LogoutCommand { get; }

    public async Task LoadAccountInfoAsync(bool forceRefresh = false, bool clearWhenMissing = false)
    {
        try
        {
            // Cleared first so an error from an earlier load does not stay visible after a
            // successful one.
            AccountError = null;
            // A forced refresh asks the subscription service for fresh data; otherwise whatever it
            // already holds is used. A failure is logged and shown, and the labels keep their
            // previous values.
            var subscription = forceRefresh
                ? await _subscriptionService.RefreshCurrentSubscriptionAsync().ConfigureAwait(true)
                : await _subscriptionService.GetCurrentSubscriptionAsync().ConfigureAwait(true);
            // clearWhenMissing decides whether a null result wipes the labels or leaves them as
            // they were.
            ApplySubscriptionInfo(subscription, clearWhenMissing);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Load account info failed");
            AccountError = "Failed to load account info: " + ex.Message;
        }
    }

    public void ApplySubscriptionInfo(SubscriptionInfo? subscription, bool clearWhenMissing = false)
    {
        // A null subscription with clearWhenMissing false leaves all four labels untouched, so the
        // last known plan stays on screen while the service returns nothing.
        if (subscription == null)
        {
            if (clearWhenMissing)
            {
                ClearAccountInfo();
            }

            return;
        }

        AccountEmail = subscription.Email;
        // PlanType is shown when no plan name is present.
        AccountPlanName = subscription.PlanName ?? subscription.PlanType;
        // Remaining days are counted against the server time provider's UtcNow, not the local
        // machine clock.
        AccountRemainingDays = subscription.GetRemainingDays(_serverTimeProvider.UtcNow);
        AccountExpiryDate = subscription.EndDate;
        // AccountExpiryDisplay depends on the date but has no setter, so its change is raised here
        // explicitly.
        OnPropertyChanged(nameof(AccountExpiryDisplay));
    }

    private void ExecuteOpenManageAccount()
    {
        // A subscriber takes over the request completely. The external page opens only when no
        // handler is attached.
        if (ManageSubscriptionRequested != null)
        {
            ManageSubscriptionRequested.Invoke(this, EventArgs.Empty);
            return;
        }

        ExternalUrlService.OpenManageSubscription(_configuration);
    }

    private async Task ExecuteRefreshPhoneAsync()
    {
        try
        {
            // Set before the call and reset in finally, so the busy flag drops on success and on
            // failure alike.
            IsAccountBusy = true;
            AccountError = null;
            AccountSuccess = null;
            // ConfigureAwait(true) resumes on the captured synchronization context, so the bound
            // properties below are assigned on the UI thread when the command is started from the
            // view.
            PhoneStatusDto status = await _account.GetPhoneAsync().ConfigureAwait(true);
            // The number and the verified flag are taken from the same status object, so they
            // describe the same server answer.
            CurrentPhone = status.PhoneE164;
            PhoneVerified = status.Verified;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Get phone failed");
            AccountError = "Failed to load phone: " + ex.Message;
        }
        finally
        {
            IsAccountBusy = false;
        }
    }

    private async Task ExecuteStartPhoneAsync()
    {
        try
        {
            IsAccountBusy = true;
            AccountError = null;
            AccountSuccess = null;
            // Input that is only whitespace counts as missing. The early return still runs
            // finally, which clears the busy flag.
            if (string.IsNullOrWhiteSpace(PhoneInput))
            {
                AccountError = GetString("Settings.ErrorPhoneRequired");
                return;
            }

            // The number is sent trimmed but otherwise as typed; no format check is done here.
            await _account.StartPhoneVerificationAsync(PhoneInput!.Trim()).ConfigureAwait(true);
            AccountSuccess = GetString("Settings.SuccessCodeSent");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Start phone verification failed");
            AccountError = "Failed to send code: " + ex.Message;
        }
        finally
        {
            IsAccountBusy = false;
        }
    }

    private async Task ExecuteVerifyPhoneAsync()
    {
        try
        {
            IsAccountBusy = true;
            AccountError = null;
            AccountSuccess = null;
            if (string.IsNullOrWhiteSpace(PhoneInput) || string.IsNullOrWhiteSpace(PhoneCode))
            {
                AccountError = GetString("Settings.ErrorPhoneAndCodeRequired");
                return;
            }

            await _account.VerifyPhoneAsync(PhoneInput!.Trim(), PhoneCode!.Trim()).ConfigureAwait(true);
            // The code is cleared only after the server accepts it; on failure it stays in the box
            // so the user can correct it.
            PhoneCode = string.Empty;
            // Re-reads the phone status so CurrentPhone and PhoneVerified show the verified
            // number. This call clears AccountSuccess, which is why the success message is set
            // after it.
            await ExecuteRefreshPhoneAsync().ConfigureAwait(true);
            AccountSuccess = GetString("Settings.SuccessPhoneVerified");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Verify phone failed");
            AccountError = "Failed to verify phone: " + ex.Message;
        }
        finally
        {
            IsAccountBusy = false;
        }
    }

    private async Task ExecuteDeletePhoneAsync()
    {
        try
        {
            IsAccountBusy = true;
            AccountError = null;
            AccountSuccess = null;
            // Local phone state is cleared only after the server call succeeds, so a failure
            // leaves the previous number shown.
            await _account.DeletePhoneAsync().ConfigureAwait(true);
            CurrentPhone = null;
            PhoneVerified = false;
            AccountSuccess = GetString("Settings.SuccessPhoneUnlinked");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Delete phone failed");
            AccountError = "Failed to unlink phone: " + ex.Message;
        }
        finally
        {
            IsAccountBusy = false;
        }
    }

    private Task ExecuteLogoutAsync()
    {
        // Returns an already completed task because the work is left to subscribers, which run
        // synchronously inside Invoke.
        LogoutRequested?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Sets all labels to null. The shown code calls it only when a load returns no subscription
    /// and clearWhenMissing is true.
    /// </summary>
    private void ClearAccountInfo()
    {
        AccountEmail = null;
        AccountPlanName = null;
        AccountRemainingDays = null;
        AccountExpiryDate = null;
        OnPropertyChanged(nameof(AccountExpiryDisplay));
    }
}
