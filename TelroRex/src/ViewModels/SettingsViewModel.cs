/*
 * Holds five child view models for a settings screen, tracks which of three sections is active,
 * and re-exposes the children's properties and commands as its own, so views can bind either
 * through a child (Connection.X) or directly (X). Every PropertyChanged from any child is raised
 * again on this object with an empty property name, which keeps the pass-through properties
 * current without per-property wiring. Every section switch, whether from the command, an
 * Is*Section setter or SetCanUseFamilySection, goes through ActiveSection, which starts a
 * Connection or Account load without awaiting it. Family's FamilyLoaded event feeds
 * ParentalControls, and language changes leave through OnLanguageChanged.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelroRex.Core.Application.UseCases;
using TelroRex.Core.Application.DTOs;
using TelroRex.Core.Domain.Entities;
using TelroRex.ViewModels.Settings;

namespace TelroRex.ViewModels;

/// <summary>
/// SettingsViewModel is the ROOT ViewModel that composes specialized settings sub-ViewModels.
/// <para><b>Architecture:</b> This class implements the Composite pattern - it aggregates and
/// orchestrates specialized sub-ViewModels (ConnectionSettingsViewModel, AccountSettingsViewModel,
/// FamilySettingsViewModel, ParentalControlsViewModel) while maintaining section switching logic.
/// Each sub-ViewModel is responsible for its own functionality and data.</para>
/// <para><b>Role:</b> Root ViewModel that manages navigation between sections (Connection, Account, Family)
/// and provides references to sub-ViewModels through bindings (e.g., {Binding Connection.X}, {Binding Account.X}).</para>
/// </summary>
public sealed class SettingsViewModel : ViewModelBase
{
    /// <summary>
    /// Identifies which settings section is currently active.
    /// </summary>
    public enum SettingsSection
    {
        Connection,
        Account,
        Family
    }

    private Language _selectedLanguage;
    /// <summary>
    /// Defaults to Connection, the enum's first member, so the screen opens on Connection without
    /// passing through the ActiveSection setter and therefore without starting its load; only a
    /// later switch back to Connection loads preferences.
    /// </summary>
    private SettingsSection _activeSection;
    /// <summary>
    /// Starts false; the private setter is called only from SetCanUseFamilySection.
    /// </summary>
    private bool _canUseFamilySection;
    private bool _hasValidSession;
    /// <summary>
    /// Null until assigned through SetAccountLoginViewModel or the public setter; nothing else in
    /// this class reads it.
    /// </summary>
    private LoginViewModel? _accountLoginViewModel;

    public SettingsViewModel(
        IReadOnlyList<Language> availableLanguages,
        Language currentLanguage,
        ConnectionSettingsViewModel connection,
        AccountSettingsViewModel account,
        DevicesViewModel devices,
        FamilySettingsViewModel family,
        ParentalControlsViewModel parentalControls)
    {
        // Every dependency is required, and a null argument throws before any child event is
        // subscribed.
        AvailableLanguages = availableLanguages ?? throw new ArgumentNullException(nameof(availableLanguages));
        // The starting language is written to the field directly, so construction raises neither
        // PropertyChanged nor OnLanguageChanged.
        _selectedLanguage = currentLanguage ?? throw new ArgumentNullException(nameof(currentLanguage));
        Connection = connection ?? throw new ArgumentNullException(nameof(connection));
        Account = account ?? throw new ArgumentNullException(nameof(account));
        Devices = devices ?? throw new ArgumentNullException(nameof(devices));
        Family = family ?? throw new ArgumentNullException(nameof(family));
        ParentalControls = parentalControls ?? throw new ArgumentNullException(nameof(parentalControls));

        // Forward PropertyChanged from child ViewModels so bindings with {Binding Connection.X} update
        RelayChildPropertyChanges(Connection);
        // Each child gets its own handler, and none is ever detached, so each child holds a
        // reference to this object through its event for as long as the child lives.
        RelayChildPropertyChanges(Account);
        RelayChildPropertyChanges(Devices);
        RelayChildPropertyChanges(Family);
        RelayChildPropertyChanges(ParentalControls);

        // The bound parameter must be a SettingsSection value; e.g. Account sets ActiveSection to
        // Account, which notifies the three Is*Section flags and starts the account load.
        SetActiveSectionCommand = new RelayCommand<SettingsSection>(section => ActiveSection = section);

        // When Family is loaded, update ParentalControls with whether a family exists
        Family.FamilyLoaded += async (_, _) =>
        {
            // hasFamily is true exactly when Family.FamilyAccount is non-null at the moment the
            // event fires. The async lambda is an async void handler, so the code raising
            // FamilyLoaded does not wait for OnFamilyLoadedAsync to finish.
            await ParentalControls.OnFamilyLoadedAsync(hasFamily: Family.FamilyAccount != null);
        };
    }

    /// <summary>
    /// Relays PropertyChanged from a child ViewModel so parent notifies bindings.
    /// </summary>
    private void RelayChildPropertyChanges(INotifyPropertyChanged child)
    {
        // An empty property name tells WPF bindings that every property on this object may have
        // changed, so a change to, e.g., Account.AccountEmail refreshes the AccountEmail
        // pass-through here. The child's own property name is dropped, and passing string.Empty
        // explicitly overrides the CallerMemberName default.
        child.PropertyChanged += (_, _) => OnPropertyChanged(string.Empty);
    }

    // Sub-ViewModels
    public ConnectionSettingsViewModel Connection { get; }
    public AccountSettingsViewModel Account { get; }
    public DevicesViewModel Devices { get; }
    public FamilySettingsViewModel Family { get; }
    public ParentalControlsViewModel ParentalControls { get; }

    /// <summary>
    /// Whether the Family section is available.
    /// </summary>
    public bool CanUseFamilySection
    {
        get => _canUseFamilySection;
        // Set raises PropertyChanged only when the value actually differs.
        private set => Set(ref _canUseFamilySection, value);
    }

    /// <summary>
    /// Returns early when the flag is unchanged, so nothing is notified and the section stays. The
    /// flag is set before any section change, so bindings see the Family section unavailable before
    /// the section moves; enabling never changes the section.
    /// </summary>
    public void SetCanUseFamilySection(bool canUse)
    {
        if (_canUseFamilySection == canUse)
        {
            return;
        }

        CanUseFamilySection = canUse;

        // Example: with Family active, SetCanUseFamilySection(false) clears the flag and then
        // moves to Connection, which starts the preferences load; with Account active, only the
        // flag changes.
        if (!canUse && _activeSection == SettingsSection.Family)
        {
            ActiveSection = SettingsSection.Connection;
        }
    }

    /// <summary>
    /// Written by the public setter or SetHasValidSession; nothing in this class reads the flag
    /// itself.
    /// </summary>
    public bool HasValidSession
    {
        get => _hasValidSession;
        set => Set(ref _hasValidSession, value);
    }

    public LoginViewModel? AccountLoginViewModel
    {
        get => _accountLoginViewModel;
        set => Set(ref _accountLoginViewModel, value);
    }

    /// <summary>
    /// Method forms of the two setters above; writing the current value raises nothing.
    /// </summary>
    public void SetAccountLoginViewModel(LoginViewModel vm) => AccountLoginViewModel = vm;

    public void SetHasValidSession(bool hasSession) => HasValidSession = hasSession;

    public System.Windows.Input.ICommand SetActiveSectionCommand { get; }

    public SettingsSection ActiveSection
    {
        get => _activeSection;
        set
        {
            // Set returns false when the requested section is already active, so re-selecting it
            // skips both the notifications and the reload.
            if (!Set(ref _activeSection, value))
            {
                return;
            }

            // All three flags derive from ActiveSection, so each is notified: the one that became
            // false matters to bindings as much as the one that became true.
            OnPropertyChanged(nameof(IsConnectionSection));
            OnPropertyChanged(nameof(IsAccountSection));
            OnPropertyChanged(nameof(IsFamilySection));

            // Load data when navigating to specific sections
            if (value == SettingsSection.Connection)
            {
                // Connection section - load connection preferences
                _ = Connection.LoadConnectionPrefsCommand.ExecuteAsync(null);
            }
            else if (value == SettingsSection.Account)
            {
                // Both loads discard their task, so the setter returns before loading completes
                // and nothing here observes the result or an exception. The two false arguments
                // are passed as they stand. Selecting Family starts no load from this setter.
                _ = Account.LoadAccountInfoAsync(false, false);
            }
        }
    }

    public bool IsConnectionSection
    {
        get => ActiveSection == SettingsSection.Connection;
        set
        {
            // Only true is acted on: when a radio-style binding unchecks one option it writes
            // false, which is ignored, and the newly checked option's true moves the section.
            if (value)
            {
                ActiveSection = SettingsSection.Connection;
            }
        }
    }

    public bool IsAccountSection
    {
        get => ActiveSection == SettingsSection.Account;
        set
        {
            if (value)
            {
                ActiveSection = SettingsSection.Account;
            }
        }
    }

    public bool IsFamilySection
    {
        get => ActiveSection == SettingsSection.Family;
        set
        {
            if (value)
            {
                ActiveSection = SettingsSection.Family;
            }
        }
    }

    public IReadOnlyList<Language> AvailableLanguages { get; }

    public Language SelectedLanguage
    {
        get => _selectedLanguage;
        set
        {
            // The event fires only on a real change; Language's default equality decides what
            // counts as a change.
            if (Set(ref _selectedLanguage, value))
            {
                // Raised after Set has stored the value and notified, so handlers already read the
                // new SelectedLanguage.
                OnLanguageChanged?.Invoke(this, value);
            }
        }
    }

    /// <summary>
    /// Event raised when the selected language changes.
    /// </summary>
    public event EventHandler<Language>? OnLanguageChanged;

    // ========== DELEGATING PROPERTIES TO ConnectionSettingsViewModel ==========
    // These properties forward bindings to the child ViewModel

    public bool IsKillSwitchEnabled
    {
        // No notification is raised here; a binding to this property refreshes only through the
        // empty-name event relayed from Connection.
        get => Connection.IsKillSwitchEnabled;
        set => Connection.IsKillSwitchEnabled = value;
    }

    public bool AutoConnectOnUntrustedWifi
    {
        get => Connection.AutoConnectOnUntrustedWifi;
        set => Connection.AutoConnectOnUntrustedWifi = value;
    }

    public bool AutoConnectOnStartup
    {
        get => Connection.AutoConnectOnStartup;
        set => Connection.AutoConnectOnStartup = value;
    }

    public bool ProxyYouTube
    {
        get => Connection.ProxyYouTube;
        set => Connection.ProxyYouTube = value;
    }

    public bool ProxyTwitch
    {
        get => Connection.ProxyTwitch;
        set => Connection.ProxyTwitch = value;
    }

    /// <summary>
    /// Read-only pass-throughs such as this one have no notification of their own and refresh
    /// through the same relay.
    /// </summary>
    public bool IsConnectionPrefsLoading => Connection.IsConnectionPrefsLoading;

    public string? ConnectionPrefsError => Connection.ConnectionPrefsError;

    public bool IsAdblockEnabled
    {
        get => Connection.IsAdblockEnabled;
        set => Connection.IsAdblockEnabled = value;
    }

    public bool IsDnsShieldEnabled
    {
        get => Connection.IsDnsShieldEnabled;
        set => Connection.IsDnsShieldEnabled = value;
    }

    public string DisplayLogContent => Connection.DisplayLogContent;

    // Commands
    public CommunityToolkit.Mvvm.Input.IAsyncRelayCommand LoadConnectionPrefsCommand => Connection.LoadConnectionPrefsCommand;
    /// <summary>
    /// These return the child's own command instances, so execution and CanExecute state are the
    /// same whichever path a view binds to.
    /// </summary>
    public System.Windows.Input.ICommand ClearCacheCommand => Connection.ClearCacheCommand;
    public System.Windows.Input.ICommand ViewLogsCommand => Connection.ViewLogsCommand;

    // ========== DELEGATING PROPERTIES TO AccountSettingsViewModel ==========

    public string? AccountEmail => Account.AccountEmail;

    public string? AccountPlanName => Account.AccountPlanName;

    /// <summary>
    /// Nullability is kept: this is null whenever Account's value is.
    /// </summary>
    public int? AccountRemainingDays => Account.AccountRemainingDays;

    public DateTime? AccountExpiryDate => Account.AccountExpiryDate;

    public string? AccountExpiryDisplay => Account.AccountExpiryDisplay;

    public bool IsAccountBusy => Account.IsAccountBusy;

    public string? AccountError => Account.AccountError;

    public string? AccountSuccess => Account.AccountSuccess;

    // Phone formatting properties
    public string PhoneInput
    {
        // The value read back is whatever Account holds after the write, not necessarily the
        // string that was written.
        get => Account.PhoneInput;
        set => Account.PhoneInput = value;
    }

    public string PhoneCode
    {
        get => Account.PhoneCode;
        set => Account.PhoneCode = value;
    }

    public string? CurrentPhone => Account.CurrentPhone;

    public bool PhoneVerified => Account.PhoneVerified;

    // Commands
    public IRelayCommand OpenManageAccountCommand => Account.OpenManageAccountCommand;
    /// <summary>
    /// As with Connection, these are Account's own command objects, not wrappers.
    /// </summary>
    public IAsyncRelayCommand RefreshPhoneCommand => Account.RefreshPhoneCommand;
    public IAsyncRelayCommand StartPhoneVerificationCommand => Account.StartPhoneVerificationCommand;
    public IAsyncRelayCommand VerifyPhoneCommand => Account.VerifyPhoneCommand;
    public IAsyncRelayCommand DeletePhoneCommand => Account.DeletePhoneCommand;

    // ========== DELEGATING PROPERTIES TO DevicesViewModel ==========

    public bool IsDevicesLoading => Devices.IsDevicesLoading;

    public string? DevicesError => Devices.DevicesError;

    /// <summary>
    /// Exposed under another name because Devices here already names the child view model.
    /// </summary>
    public IReadOnlyList<UserDeviceDto> DevicesList => Devices.Devices;

    public IAsyncRelayCommand LoadDevicesCommand => Devices.LoadDevicesCommand;
    /// <summary>
    /// A binding must pass the UserDeviceDto to revoke as the command parameter.
    /// </summary>
    public IAsyncRelayCommand<UserDeviceDto> RevokeDeviceCommand => Devices.RevokeDeviceCommand;

    // ========== DELEGATING PROPERTIES TO FamilySettingsViewModel ==========

    public bool IsFamilyBusy => Family.IsFamilyBusy;

    public string? FamilyError => Family.FamilyError;

    public string? FamilySuccess => Family.FamilySuccess;

    /// <summary>
    /// Non-null here is the same condition sent to ParentalControls as hasFamily when FamilyLoaded
    /// fires.
    /// </summary>
    public FamilyAccountDto? FamilyAccount => Family.FamilyAccount;

    public IReadOnlyList<FamilyMemberDto> FamilyMembers => Family.FamilyMembers;

    public IReadOnlyList<FamilyInvitationDto> FamilyInvitations => Family.FamilyInvitations;

    public string CreateFamilyName
    {
        get => Family.CreateFamilyName;
        set => Family.CreateFamilyName = value;
    }

    public int CreateFamilyMaxMembers
    {
        get => Family.CreateFamilyMaxMembers;
        set => Family.CreateFamilyMaxMembers = value;
    }

    public string InviteEmail
    {
        get => Family.InviteEmail;
        set => Family.InviteEmail = value;
    }

    public string InviteRole
    {
        get => Family.InviteRole;
        set => Family.InviteRole = value;
    }

    public string? LastInviteToken => Family.LastInviteToken;

    public string AcceptInviteToken
    {
        get => Family.AcceptInviteToken;
        set => Family.AcceptInviteToken = value;
    }

    // Commands
    public IAsyncRelayCommand LoadFamilyCommand => Family.LoadFamilyCommand;
    public IAsyncRelayCommand CreateFamilyCommand => Family.CreateFamilyCommand;
    public IAsyncRelayCommand CreateInvitationCommand => Family.CreateInvitationCommand;
    public IAsyncRelayCommand AcceptInvitationCommand => Family.AcceptInvitationCommand;

    // ========== DELEGATING PROPERTIES TO ParentalControlsViewModel ==========

    public IReadOnlyList<ParentalProfileDto> ParentalProfiles => ParentalControls.ParentalProfiles;

    public IReadOnlyList<ParentalRuleDto> ParentalRules => ParentalControls.ParentalRules;

    /// <summary>
    /// Nullable: null passes through to ParentalControls unchanged.
    /// </summary>
    public Guid? SelectedProfileId
    {
        get => ParentalControls.SelectedProfileId;
        set => ParentalControls.SelectedProfileId = value;
    }

    public string NewProfileName
    {
        get => ParentalControls.NewProfileName;
        set => ParentalControls.NewProfileName = value;
    }

    public string NewRuleType
    {
        get => ParentalControls.NewRuleType;
        set => ParentalControls.NewRuleType = value;
    }

    public string NewRuleTarget
    {
        get => ParentalControls.NewRuleTarget;
        set => ParentalControls.NewRuleTarget = value;
    }

    /// <summary>
    /// Passed straight through; this class applies no range check to the priority.
    /// </summary>
    public int NewRulePriority
    {
        get => ParentalControls.NewRulePriority;
        set => ParentalControls.NewRulePriority = value;
    }

    public string AssignUserId
    {
        get => ParentalControls.AssignUserId;
        set => ParentalControls.AssignUserId = value;
    }

    // Commands
    public IAsyncRelayCommand LoadParentalRulesCommand => ParentalControls.LoadParentalRulesCommand;
    /// <summary>
    /// Same ParentalControls command instances, shared with bindings made through
    /// ParentalControls.X.
    /// </summary>
    public IAsyncRelayCommand CreateParentalProfileCommand => ParentalControls.CreateParentalProfileCommand;
    public IAsyncRelayCommand AddParentalRuleCommand => ParentalControls.AddParentalRuleCommand;
    public IAsyncRelayCommand AssignProfileCommand => ParentalControls.AssignProfileCommand;
}
