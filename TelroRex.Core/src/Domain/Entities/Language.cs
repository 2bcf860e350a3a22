namespace TelroRex.Core.Domain.Entities;

/// <summary>
/// Represents a supported UI language.
/// </summary>
public sealed class Language
{
    /// <summary>
    /// Gets the language code (e.g. "en", "ru").
    /// </summary>
    public required string Code { get; init; }

    /// <summary>
    /// Gets the display name in English (e.g. "English").
    /// </summary>
    public required string DisplayName { get; init; }

    /// <summary>
    /// Gets the native name (e.g. "English", "Русский").
    /// </summary>
    public required string NativeName { get; init; }

    /// <summary>
    /// Gets all supported languages for installer locale selection.
    /// </summary>
    public static IReadOnlyList<Language> GetAllLanguages()
    {
        // A new list is built on every call, so callers never share or mutate one instance. The
        // order returned is the order written here.
        return new List<Language>
        {
            new() { Code = "en", DisplayName = "English", NativeName = "English" },
            new() { Code = "ru", DisplayName = "Russian", NativeName = "Русский" },
            new() { Code = "ar", DisplayName = "Arabic", NativeName = "العربية" },
            new() { Code = "bn", DisplayName = "Bengali", NativeName = "বাংলা" },
            new() { Code = "es", DisplayName = "Spanish", NativeName = "Español" },
            new() { Code = "et", DisplayName = "Estonian", NativeName = "Eesti" },
            new() { Code = "fr", DisplayName = "French", NativeName = "Français" },
            new() { Code = "hi", DisplayName = "Hindi", NativeName = "हिन्दी" },
            new() { Code = "id", DisplayName = "Indonesian", NativeName = "Indonesia" },
            new() { Code = "pt", DisplayName = "Portuguese", NativeName = "Português" },
            new() { Code = "zh", DisplayName = "Chinese", NativeName = "中文" }
        }.AsReadOnly();
    }

    /// <summary>
    /// Gets the language by code.
    /// </summary>
    public static Language? GetByCode(string code)
    {
        // Matching is exact and case-sensitive, so "EN", "en-US" or any unlisted code yields null.
        // Each lookup rebuilds the full list.
        return GetAllLanguages().FirstOrDefault(l => l.Code == code);
    }
}
