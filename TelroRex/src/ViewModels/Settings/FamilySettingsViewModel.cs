/*
 * Drives a settings screen for a shared family account. Four async commands call IFamilyRepository
 * to load the account, create one, create an invitation or accept one, and copy the results into
 * bindable properties. Each command first sets IsFamilyBusy and clears FamilyError and
 * FamilySuccess. On an exception it logs, puts the exception message in FamilyError and clears the
 * busy flag in finally. Creating and accepting reload everything through ExecuteLoadFamilyAsync,
 * which raises FamilyLoaded after a successful load. ConfigureAwait(true) resumes each
 * continuation on the captured synchronization context, where the property setters run.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.Input;
using TelroRex.Core.Application.DTOs;
using TelroRex.Core.Application.Ports;
using Microsoft.Extensions.Logging;

namespace TelroRex.ViewModels.Settings;

public sealed class FamilySettingsViewModel : ViewModelBase
{
    private readonly IFamilyRepository _family;
    private readonly ILogger<FamilySettingsViewModel> _logger;

    private bool _isFamilyBusy;
    private string? _familyError;
    private string? _familySuccess;
    private FamilyAccountDto? _familyAccount;
    private IReadOnlyList<FamilyMemberDto> _familyMembers = Array.Empty<FamilyMemberDto>();
    private IReadOnlyList<FamilyInvitationDto> _familyInvitations = Array.Empty<FamilyInvitationDto>();
    private string? _createFamilyName;
    /// <summary>
    /// Passed unchanged to CreateFamilyAsync, and no range check is made here.
    /// </summary>
    private int _createFamilyMaxMembers = 6;
    private string? _inviteEmail;
    /// <summary>
    /// When InviteRole is blank at invitation time, this same "member" value is used as the
    /// fallback.
    /// </summary>
    private string _inviteRole = "member";
    /// <summary>
    /// Holds the token returned by the latest CreateInvitationAsync. It is cleared at the start of
    /// every load and every invitation attempt.
    /// </summary>
    private string? _lastInviteToken;
    private string? _acceptInviteToken;

    /// <summary>
    /// Raised on both successful load paths, with or without an account, but not when loading
    /// throws.
    /// </summary>
    public event EventHandler? FamilyLoaded;

    public FamilySettingsViewModel(IFamilyRepository family, ILogger<FamilySettingsViewModel> logger)
    {
        _family = family ?? throw new ArgumentNullException(nameof(family));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        LoadFamilyCommand = new AsyncRelayCommand(ExecuteLoadFamilyAsync);
        CreateFamilyCommand = new AsyncRelayCommand(ExecuteCreateFamilyAsync);
        CreateInvitationCommand = new AsyncRelayCommand(ExecuteCreateInvitationAsync);
        AcceptInvitationCommand = new AsyncRelayCommand(ExecuteAcceptInvitationAsync);
    }

    public IAsyncRelayCommand LoadFamilyCommand { get; }
    public IAsyncRelayCommand CreateFamilyCommand { get; }
    public IAsyncRelayCommand CreateInvitationCommand { get; }
    public IAsyncRelayCommand AcceptInvitationCommand { get; }

    public bool IsFamilyBusy { get => _isFamilyBusy; private set => Set(ref _isFamilyBusy, value); }
    public string? FamilyError { get => _familyError; private set => Set(ref _familyError, value); }
    public string? FamilySuccess { get => _familySuccess; private set => Set(ref _familySuccess, value); }
    public FamilyAccountDto? FamilyAccount { get => _familyAccount; private set => Set(ref _familyAccount, value); }
    public IReadOnlyList<FamilyMemberDto> FamilyMembers { get => _familyMembers; private set => Set(ref _familyMembers, value); }
    public IReadOnlyList<FamilyInvitationDto> FamilyInvitations { get => _familyInvitations; private set => Set(ref _familyInvitations, value); }
    public string? CreateFamilyName { get => _createFamilyName; set => Set(ref _createFamilyName, value); }
    public int CreateFamilyMaxMembers { get => _createFamilyMaxMembers; set => Set(ref _createFamilyMaxMembers, value); }
    public string? InviteEmail { get => _inviteEmail; set => Set(ref _inviteEmail, value); }
    public string InviteRole { get => _inviteRole; set => Set(ref _inviteRole, value); }
    public string? LastInviteToken { get => _lastInviteToken; private set => Set(ref _lastInviteToken, value); }
    public string? AcceptInviteToken { get => _acceptInviteToken; set => Set(ref _acceptInviteToken, value); }

    /// <summary>
    /// Catches its own exceptions, so when create or accept call it, a load failure lands in
    /// FamilyError here and does not reach the caller's catch.
    /// </summary>
    public async System.Threading.Tasks.Task ExecuteLoadFamilyAsync()
    {
        try
        {
            IsFamilyBusy = true;
            FamilyError = null;
            FamilySuccess = null;
            LastInviteToken = null;

            var account = await _family.GetFamilyAsync().ConfigureAwait(true);
            FamilyAccount = account;
            // A null account leaves both lists empty instead of holding a previous family's data,
            // and the member and invitation queries are skipped.
            if (account is null)
            {
                FamilyMembers = Array.Empty<FamilyMemberDto>();
                FamilyInvitations = Array.Empty<FamilyInvitationDto>();
                FamilyLoaded?.Invoke(this, EventArgs.Empty);
                return;
            }

            // Members and invitations are fetched one after the other. An exception from either
            // skips FamilyLoaded and goes to the catch.
            FamilyMembers = await _family.ListMembersAsync().ConfigureAwait(true);

            FamilyInvitations = await _family.ListInvitationsAsync().ConfigureAwait(true);

            FamilyLoaded?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load family data");
            // The exception text is shown to the user as well as logged.
            FamilyError = $"Failed to load family: {ex.Message}";
        }
        finally
        {
            IsFamilyBusy = false;
        }
    }

    private async System.Threading.Tasks.Task ExecuteCreateFamilyAsync()
    {
        try
        {
            IsFamilyBusy = true;
            FamilyError = null;
            FamilySuccess = null;

            // The early return still passes through finally, so the busy flag is reset.
            if (string.IsNullOrWhiteSpace(CreateFamilyName))
            {
                FamilyError = GetString("Settings.ErrorFamilyNameRequired");
                return;
            }

            // Only the name is trimmed; the member limit goes through as typed.
            await _family.CreateFamilyAsync(CreateFamilyName.Trim(), CreateFamilyMaxMembers).ConfigureAwait(true);

            // The success message is set after the reload, because ExecuteLoadFamilyAsync clears
            // FamilySuccess when it starts.
            await ExecuteLoadFamilyAsync().ConfigureAwait(true);
            FamilySuccess = GetString("Settings.SuccessFamilyCreated");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Create family failed");
            FamilyError = $"Failed to create family: {ex.Message}";
        }
        finally
        {
            IsFamilyBusy = false;
        }
    }

    private async System.Threading.Tasks.Task ExecuteCreateInvitationAsync()
    {
        try
        {
            IsFamilyBusy = true;
            FamilyError = null;
            FamilySuccess = null;
            LastInviteToken = null;

            if (string.IsNullOrWhiteSpace(InviteEmail))
            {
                FamilyError = GetString("Settings.ErrorInviteEmailRequired");
                return;
            }

            // Blank becomes "member", and for example " Admin " becomes "admin", so the repository
            // always gets a trimmed lowercase role.
            var role = string.IsNullOrWhiteSpace(InviteRole) ? "member" : InviteRole.Trim().ToLowerInvariant();
            var result = await _family.CreateInvitationAsync(InviteEmail.Trim(), role).ConfigureAwait(true);
            // Kept for display so the token can be passed to the invitee. It survives because only
            // the invitation list is refreshed below.
            LastInviteToken = result.Token;
            FamilySuccess = GetString("Settings.SuccessInvitationCreated");

            // A full reload here would reset LastInviteToken and FamilySuccess, so only the
            // invitation list is re-fetched. If this call throws, the token and success message
            // stay set alongside FamilyError.
            FamilyInvitations = await _family.ListInvitationsAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Create invitation failed");
            FamilyError = $"Failed to create invitation: {ex.Message}";
        }
        finally
        {
            IsFamilyBusy = false;
        }
    }

    private async System.Threading.Tasks.Task ExecuteAcceptInvitationAsync()
    {
        try
        {
            IsFamilyBusy = true;
            FamilyError = null;
            FamilySuccess = null;

            if (string.IsNullOrWhiteSpace(AcceptInviteToken))
            {
                FamilyError = GetString("Settings.ErrorTokenRequired");
                return;
            }

            await _family.AcceptInvitationAsync(AcceptInviteToken.Trim()).ConfigureAwait(true);
            // Empties the input field only after the repository accepted the token. A failed
            // accept leaves it for the user to correct.
            AcceptInviteToken = string.Empty;

            // Membership has changed, so the account, members and invitations are all reloaded.
            // The success message again follows the reload, because the reload clears it.
            await ExecuteLoadFamilyAsync().ConfigureAwait(true);
            FamilySuccess = GetString("Settings.SuccessInvitationAccepted");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Accept invitation failed");
            FamilyError = $"Failed to accept invitation: {ex.Message}";
        }
        finally
        {
            IsFamilyBusy = false;
        }
    }
}
