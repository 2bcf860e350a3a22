/*
 * Holds the parental-controls state of the Family section: the profile list, the rules of the
 * selected profile, and the form inputs for a new profile, rule or member assignment.
 * OnFamilyLoadedAsync fills or empties the profiles, and the four commands then work on
 * SelectedProfileId through the repository; creating a profile and adding a rule read the changed
 * list back afterwards. Each command returns silently when its input is missing, and logs any
 * failure without rethrowing, so the lists shown stay as they were. Awaits resume on the calling
 * context, so the change notifications are raised there.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.Input;
using TelroRex.Core.Application.DTOs;
using TelroRex.Core.Application.Ports;
using Microsoft.Extensions.Logging;

namespace TelroRex.ViewModels.Settings;

/// <summary>
/// Parental controls part of the Family section: the family's profiles, the selected profile's
/// rules, and assigning a profile to a member.
/// </summary>
public sealed class ParentalControlsViewModel : ViewModelBase
{
    private readonly IParentalControlsRepository _parental;
    private readonly ILogger<ParentalControlsViewModel> _logger;

    /// <summary>
    /// The lists start empty rather than null and are always replaced whole, so each reload raises
    /// one change notification.
    /// </summary>
    private IReadOnlyList<ParentalProfileDto> _parentalProfiles = Array.Empty<ParentalProfileDto>();
    private IReadOnlyList<ParentalRuleDto> _parentalRules = Array.Empty<ParentalRuleDto>();
    private Guid? _selectedProfileId;
    private string _newProfileName = string.Empty;
    /// <summary>
    /// New-rule form defaults, type "block_domain" and priority 100; a successful add clears only
    /// the target, so type and priority carry over to the next rule.
    /// </summary>
    private string _newRuleType = "block_domain";
    private string _newRuleTarget = string.Empty;
    private int _newRulePriority = 100;
    private string _assignUserId = string.Empty;

    public ParentalControlsViewModel(IParentalControlsRepository parental, ILogger<ParentalControlsViewModel> logger)
    {
        _parental = parental ?? throw new ArgumentNullException(nameof(parental));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        LoadParentalRulesCommand = new AsyncRelayCommand(ExecuteLoadRulesAsync);
        CreateParentalProfileCommand = new AsyncRelayCommand(ExecuteCreateProfileAsync);
        AddParentalRuleCommand = new AsyncRelayCommand(ExecuteAddRuleAsync);
        AssignProfileCommand = new AsyncRelayCommand(ExecuteAssignProfileAsync);
    }

    public IAsyncRelayCommand LoadParentalRulesCommand { get; }
    public IAsyncRelayCommand CreateParentalProfileCommand { get; }
    public IAsyncRelayCommand AddParentalRuleCommand { get; }
    public IAsyncRelayCommand AssignProfileCommand { get; }

    public IReadOnlyList<ParentalProfileDto> ParentalProfiles { get => _parentalProfiles; private set => Set(ref _parentalProfiles, value); }
    public IReadOnlyList<ParentalRuleDto> ParentalRules { get => _parentalRules; private set => Set(ref _parentalRules, value); }
    public Guid? SelectedProfileId { get => _selectedProfileId; set => Set(ref _selectedProfileId, value); }
    public string NewProfileName { get => _newProfileName; set => Set(ref _newProfileName, value); }
    public string NewRuleType { get => _newRuleType; set => Set(ref _newRuleType, value); }
    public string NewRuleTarget { get => _newRuleTarget; set => Set(ref _newRuleTarget, value); }
    public int NewRulePriority { get => _newRulePriority; set => Set(ref _newRulePriority, value); }
    public string AssignUserId { get => _assignUserId; set => Set(ref _assignUserId, value); }

    /// <summary>
    /// Called after each family load: profiles belong to a family, so without one the lists are
    /// emptied.
    /// </summary>
    public async System.Threading.Tasks.Task OnFamilyLoadedAsync(bool hasFamily)
    {
        // Clearing the selection here also makes the commands that need a profile return early
        // until a new one is chosen.
        if (!hasFamily)
        {
            ParentalProfiles = Array.Empty<ParentalProfileDto>();
            ParentalRules = Array.Empty<ParentalRuleDto>();
            SelectedProfileId = null;
            return;
        }

        try
        {
            // Only the profiles are reloaded; the rules shown stay until LoadParentalRulesCommand
            // runs, and on failure the old profile list remains.
            ParentalProfiles = await _parental.ListProfilesAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load parental profiles");
        }
    }

    private async System.Threading.Tasks.Task ExecuteLoadRulesAsync()
    {
        // With no profile selected, the rules list is left unchanged.
        if (SelectedProfileId is not { } profileId)
        {
            return;
        }

        try
        {
            ParentalRules = await _parental.ListRulesAsync(profileId).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load parental rules");
        }
    }

    private async System.Threading.Tasks.Task ExecuteCreateProfileAsync()
    {
        if (string.IsNullOrWhiteSpace(NewProfileName))
        {
            return;
        }

        try
        {
            // The name is trimmed, so "  Kids " is created as "Kids"; the field is cleared only
            // after the create succeeds, so a failure keeps the typed name.
            var profile = await _parental.CreateProfileAsync(NewProfileName.Trim()).ConfigureAwait(true);
            NewProfileName = string.Empty;
            ParentalProfiles = await _parental.ListProfilesAsync().ConfigureAwait(true);
            // The new profile becomes the selection, and its rules are set to empty directly
            // instead of being fetched.
            SelectedProfileId = profile.Id;
            ParentalRules = Array.Empty<ParentalRuleDto>();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Create parental profile failed");
        }
    }

    private async System.Threading.Tasks.Task ExecuteAddRuleAsync()
    {
        // Type and target must both be non-blank; the priority is passed as is, with no range
        // check.
        if (SelectedProfileId is not { } profileId || string.IsNullOrWhiteSpace(NewRuleType) || string.IsNullOrWhiteSpace(NewRuleTarget))
        {
            return;
        }

        try
        {
            await _parental.AddRuleAsync(profileId, NewRuleType.Trim(), NewRuleTarget.Trim(), NewRulePriority).ConfigureAwait(true);
            NewRuleTarget = string.Empty;
            ParentalRules = await _parental.ListRulesAsync(profileId).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Add parental rule failed");
        }
    }

    private async System.Threading.Tasks.Task ExecuteAssignProfileAsync()
    {
        // The member id must parse as a Guid after trimming, so a pasted id with spaces around it
        // is accepted; a null or malformed id returns without a message.
        if (SelectedProfileId is not { } profileId || !Guid.TryParse(AssignUserId?.Trim(), out var userId))
        {
            return;
        }

        try
        {
            await _parental.AssignProfileAsync(profileId, userId).ConfigureAwait(true);
            // The id field is cleared only on success, and no list is reloaded because assignments
            // are not kept in this view model.
            AssignUserId = string.Empty;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Assign parental profile failed");
        }
    }
}
