/*
 * Declares two immutable records for route choices: a location option with a country code and
 * description, and a server option with an id and a name.
 */
using System.ComponentModel;

namespace TelroRex.ViewModels.Settings;

public sealed record ShoppingRouteLocationOption(string Id, string CountryCode, string DisplayName, string Description)
{
    public const string MalaysiaId = "malaysia";
    public const string BrazilId = "brazil";
    public const string ColombiaId = "colombia";
}

public sealed record ShoppingRouteServerOption(string Id, string DisplayName);
