using System.Diagnostics;
using Microsoft.Extensions.Configuration;

namespace TelroRex.Services;

/// <summary>
/// Opens web pages in the default browser.
/// </summary>
public static class ExternalUrlService
{
    private const string DefaultSubscriptionUrl = "https://vpn.example";

    /// <summary>
    /// Hands the URL to the shell; a blank URL or a failure to start the browser is ignored.
    /// </summary>
    public static void OpenUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { }
    }

    /// <summary>
    /// Opens the subscription page: <c>Profile:ManageSubscriptionUrl</c>, then
    /// <c>Profile:PricingUrl</c>, then the built-in address.
    /// </summary>
    public static void OpenManageSubscription(IConfiguration? configuration)
    {
        OpenUrl(configuration?["Profile:ManageSubscriptionUrl"]?.Trim()
            ?? configuration?["Profile:PricingUrl"]?.Trim()
            ?? DefaultSubscriptionUrl);
    }
}
