namespace TelroRex.Core.Application.Ports;

/// <summary>
/// Public contract for language preference storage.
/// Defines how language preferences are persisted and retrieved.
/// </summary>
public interface ILanguagePreferenceStorage
{
    /// <summary>
    /// Save the user's language preference.
    /// </summary>
    /// <param name="languageCode">Language code (e.g., "en-US", "zh-CN").</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task SaveLanguageAsync(string languageCode, CancellationToken cancellationToken = default);

    /// <summary>
    /// Load the user's saved language preference.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Saved language code or null if not set.</returns>
    Task<string?> LoadLanguageAsync(CancellationToken cancellationToken = default);
}
