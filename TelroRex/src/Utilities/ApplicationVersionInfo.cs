using System.Reflection;

namespace TelroRex.Utilities;

/// <summary>
/// The app's name and version, read from the version attributes of the app's assembly.
/// </summary>
public static class ApplicationVersionInfo
{
    private static Assembly AppAssembly => Assembly.GetEntryAssembly() ?? typeof(ApplicationVersionInfo).Assembly;

    /// <summary>
    /// The assembly version (from the project's Version); null when none can be read.
    /// </summary>
    public static Version? GetCurrentVersion() => AppAssembly.GetName().Version;

    /// <summary>
    /// The informational version without the source revision suffix ("1.4.2+abc" gives "1.4.2"),
    /// else the assembly version, else <paramref name="fallback"/>.
    /// </summary>
    public static string GetCurrentVersionDisplay(string fallback)
    {
        var informational = AppAssembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
            return informational.Split('+')[0];
        return GetCurrentVersion()?.ToString(3) ?? fallback;
    }

    /// <summary>
    /// The product name, else the assembly name, else <paramref name="fallback"/>.
    /// </summary>
    public static string GetAppName(string fallback)
    {
        var product = AppAssembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product;
        if (!string.IsNullOrWhiteSpace(product))
            return product;
        return AppAssembly.GetName().Name ?? fallback;
    }
}
