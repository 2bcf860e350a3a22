using System.Globalization;
using System.Windows;
using TelroRex.Core.Domain.Entities;

namespace TelroRex.Services;

/// <summary>
/// Sets the thread cultures and swaps the string dictionary merged into the application
/// resources. A language without a dictionary of its own shows the English strings.
/// </summary>
public sealed class LocalizationManager : ILocalizationManager
{
    private const string FallbackLanguageCode = "en";

    /// <summary>
    /// Languages that ship a <c>Resources/Strings/Strings.{code}.xaml</c> dictionary.
    /// </summary>
    private static readonly HashSet<string> LanguagesWithStrings = new(StringComparer.Ordinal) { FallbackLanguageCode };

    private ResourceDictionary? _strings;

    /// <summary>
    /// Raised after every switch; also raised for subscribers of the instance event.
    /// </summary>
    public static event EventHandler? CultureChanged;

    event EventHandler? ILocalizationManager.CultureChanged
    {
        add => CultureChanged += value;
        remove => CultureChanged -= value;
    }

    public void SetCulture(string languageCode)
    {
        // An unlisted code, such as "en-US" or "de", is treated as English.
        var code = Language.GetByCode(languageCode)?.Code ?? FallbackLanguageCode;
        var culture = CultureInfo.GetCultureInfo(code);
        CultureInfo.CurrentCulture = culture;
        CultureInfo.CurrentUICulture = culture;
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;

        var dictionaryCode = LanguagesWithStrings.Contains(code) ? code : FallbackLanguageCode;
        var strings = new ResourceDictionary
        {
            Source = new Uri($"pack://application:,,,/TelroRex;component/src/Resources/Strings/Strings.{dictionaryCode}.xaml", UriKind.Absolute)
        };
        var merged = Application.Current.Resources.MergedDictionaries;
        if (_strings is not null) merged.Remove(_strings);
        merged.Add(strings);
        _strings = strings;

        CultureChanged?.Invoke(this, EventArgs.Empty);
    }
}
