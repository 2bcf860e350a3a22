namespace TelroRex.Services;

/// <summary>
/// Switches the UI language at run time.
/// </summary>
public interface ILocalizationManager
{
    /// <summary>
    /// Raised after the culture and the string dictionary have been switched.
    /// </summary>
    event EventHandler? CultureChanged;

    /// <summary>
    /// Switches to the language with the given code (see <c>Language.GetAllLanguages</c>).
    /// </summary>
    void SetCulture(string languageCode);
}
