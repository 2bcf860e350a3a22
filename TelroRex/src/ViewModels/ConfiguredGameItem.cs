/*
 * Presents a game profile as an editable item whose settable properties, apart from Id and
 * IsManual, write through the base Set helper. FromProfile builds a new item from a profile,
 * UpdateFrom refreshes an existing item in place, and ToProfile copies the current state back into
 * a new profile.
 */
using TelroRex.Core.Domain.Entities;

namespace TelroRex.ViewModels;

public sealed class ConfiguredGameItem : ViewModelBase
{
    private bool _isEnabled;
    private bool _isMissing;
    private string _primaryExePath;
    private string _iconPath;

    public string Id { get; init; } = string.Empty;

    public bool IsManual { get; set; }

    public string DisplayName
    {
        get;
        set => Set(ref field, value);
    } = string.Empty;

    public bool IsEnabled
    {
        get => _isEnabled;
        set => Set(ref _isEnabled, value);
    }

    public bool IsMissing
    {
        get => _isMissing;
        set => Set(ref _isMissing, value);
    }

    public string PrimaryExePath
    {
        get => _primaryExePath;
        set => Set(ref _primaryExePath, value);
    }

    public string IconPath
    {
        get => _iconPath;
        set => Set(ref _iconPath, value);
    }

    public IReadOnlyList<string> ProcessNames
    {
        get;
        // A null assignment is stored as an empty list, so readers such as PrimaryProcessName
        // never meet null.
        set => Set(ref field, value ?? []);
    } = [];


    /// <summary>
    /// Returns the first listed name, or an empty string when the list is empty; for example,
    /// ["a.exe","b.exe"] gives "a.exe".
    /// </summary>
    public string PrimaryProcessName => ProcessNames.FirstOrDefault() ?? string.Empty;

    /// <summary>
    /// Leaves Id and IsManual untouched, so the item keeps its identity and origin while its other
    /// fields follow the newer profile.
    /// </summary>
    public void UpdateFrom(GameProfile profile)
    {
        DisplayName = profile.DisplayName;
        IsEnabled = profile.IsEnabled;
        PrimaryExePath = profile.PrimaryExePath;
        IconPath = profile.IconPath;
        ProcessNames = profile.ProcessNames;
    }

    public GameProfile ToProfile()
    {
        return new GameProfile
        {
            Id = Id,
            DisplayName = DisplayName,
            ProcessNames = ProcessNames,
            PrimaryExePath = PrimaryExePath,
            IconPath = IconPath,
            IsEnabled = IsEnabled,
            IsManual = IsManual
        };
    }

    public static ConfiguredGameItem FromProfile(GameProfile profile)
    {
        return new ConfiguredGameItem
        {
            Id = profile.Id,
            IsManual = profile.IsManual,
            DisplayName = profile.DisplayName,
            IsEnabled = profile.IsEnabled,
            PrimaryExePath = profile.PrimaryExePath,
            IconPath = profile.IconPath,
            ProcessNames = profile.ProcessNames
        };
    }
}
