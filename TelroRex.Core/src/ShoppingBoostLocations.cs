/*
 * Keeps three fixed location ids, each tied to its own list of domain suffixes, and answers
 * questions about them: whether an id is known, its two-letter country code, a copy of its suffix
 * list, and whether a given host falls under that list. The id lookups in IsSupportedLocationId,
 * BuildRouteSuffixes and RequiresTunnel go through DomainsByLocation after trimming the id.
 * GetCountryCode uses its own switch instead. The arrays are static and are not modified by any
 * member here.
 */
namespace TelroRex.Core;

/// <summary>Shopping boost locations (Malaysia, Brazil, Colombia).</summary>
internal static class ShoppingBoostLocations
{
    /// <summary>
    /// These lowercase ids are both the dictionary keys and the switch cases in GetCountryCode, so
    /// they must stay lowercase for the switch to match.
    /// </summary>
    public const string Malaysia = "malaysia";

    public const string Brazil = "brazil";

    public const string Colombia = "colombia";

    /// <summary>
    /// The lists overlap, so one host can belong to several locations; for example, "booking.com"
    /// appears in all three lists.
    /// </summary>
    private static readonly string[] MalaysiaDomains =
    [
        // Hotels & hospitality
        "booking.com", "agoda.com", "hotels.com", "trivago.com", "expedia.com", "trip.com",
        "airbnb.com", "traveloka.com", "tiket.com", "tripadvisor.com", "kayak.com",
        "momondo.com", "priceline.com", "hotwire.com", "orbitz.com", "travelocity.com",
        "ebookers.com", "wotif.com", "lastminute.com", "hotelscombined.com", "hoteltonight.com",
        "hostelworld.com", "vrbo.com", "homestay.com", "zenhotels.com", "makemytrip.com",
        "goibibo.com", "cleartrip.com", "yatra.com", "ixigo.com", "easemytrip.com",
        "wego.com", "almosafer.com", "rehlat.com", "musafir.com", "halalbooking.com",
        "travelmyth.com", "oyo.com", "redplanethotels.com", "tunehotels.com", "sunwayhotels.com",
        "berjayahotel.com", "ytlhotels.com", "resortsworldgenting.com", "panpacific.com",
        "parkroyalhotels.com", "shangri-la.com", "mandarinoriental.com", "fourseasons.com",
        "marriott.com", "hilton.com", "hyatt.com", "ihg.com", "accor.com", "wyndhamhotels.com",
        "choicehotels.com", "bestwestern.com", "radissonhotels.com", "minorhotels.com",
        "anantara.com", "banyantree.com", "dusit.com", "millenniumhotels.com",
        "langhamhotels.com", "kempinski.com", "melia.com", "barcelo.com",
        "rosewoodhotels.com", "peninsula.com", "aman.com", "oberoihotels.com",
        "tajhotels.com", "ritzcarlton.com", "swissotel.com", "movenpick.com",
        "fairmont.com", "raffles.com", "sofitel.com", "clubmed.com",
        "belmond.com", "dorchestercollection.com", "jumeirah.com", "rotana.com",
        "hotelindigo.com", "crowneplaza.com", "holidayinn.com", "intercontinental.com",
        "premierinn.com", "travelodge.com", "citizenm.com", "nh-hotels.com",
        "palladiumhotelgroup.com", "hardrockhotels.com", "sandals.com", "clubmahindra.com",
        "hotelbeds.com", "hotelplanner.com", "destinia.com", "stayforlong.com",
        "happyeasygo.com",
    ];

    private static readonly string[] BrazilDomains =
    [
        // Car rental & travel (PT/EN)
        "rentalcars.com", "kayak.com", "localiza.com", "discovercars.com", "movida.com.br",
        "unidas.com.br", "focoalugueldecarros.com.br", "rentcars.com",
        "skyscanner.com", "expedia.com", "booking.com", "carrentals.com", "economybookings.com",
        "autoeurope.com", "holidayautos.com", "arguscarhire.com", "vipcars.com",
        "qeeq.com", "easyterra.com", "rental24h.com", "airport-rentals.com",
        "economycarrentals.com", "cartrawler.com", "rentalcover.com", "bsp-auto.com",
        "autoescape.com", "doyouspain.com", "rentacar.com", "carjet.com",
        "stressfreecarrental.com", "zestcarrental.com", "rhinocarhire.com", "cars-scanner.com",
        "bookingauto.com", "autounion.gr", "avis.com", "avis.com.br", "budget.com",
        "budget.com.br", "hertz.com", "hertz.com.br", "enterprise.com", "enterprise.co.uk",
        "alamo.com", "nationalcar.com", "dollar.com", "thrifty.com", "sixt.com",
        "europcar.com", "europcar.com.br", "paylesscar.com", "foxrentacar.com",
        "acerentacar.com", "greenmotion.com", "addcar.com", "surpricecars.com",
        "wheego.com", "routes.ca", "nularentacar.com", "easirent.com", "u-save.com",
        "mexrentacar.com", "america-carrental.com", "vamos.com.br", "turbi.com.br",
        "kovi.com.br", "flou.com.br", "trip.com", "priceline.com", "hotwire.com",
        "orbitz.com", "travelocity.com", "wotif.com", "agoda.com", "momondo.com",
        "cheaptickets.com", "edreams.com", "opodo.com", "lastminute.com",
        "travelsupermarket.com", "holidaycars.com", "sunnycars.com", "billiger-mietwagen.de",
        "check24.de", "autoslash.com", "carrentalsavers.com", "kayak.com.br",
        "skyscanner.com.br", "decolar.com", "maxmilhas.com.br", "avis.co.uk",
        "avis.de", "avis.fr", "budget.co.uk", "budget.de", "sixt.co.uk",
        "hertzmexico.com", "hertz.co.uk", "europcar.co.uk", "europcar.de",
    ];

    private static readonly string[] ColombiaDomains =
    [
        // Aviation & travel (ES)
        "skyscanner.com", "despegar.com", "latam.com", "despegar.com.co", "avianca.com",
        "wingo.com", "jetsmart.com", "clicair.co", "satena.com", "copaair.com",
        "aerolineas.com.ar", "flybondi.com", "skyairline.com", "voeazul.com.br",
        "voegol.com.br", "aa.com", "united.com", "delta.com", "southwest.com",
        "aircanada.com", "aeromexico.com", "iberia.com", "air-europa.com", "flytap.com",
        "klm.com", "airfrance.com", "lufthansa.com", "britishairways.com",
        "turkishairlines.com", "emirates.com", "qatarairways.com", "spirit.com",
        "jetblue.com", "flyfrontier.com", "vueling.com", "ryanair.com", "easyjet.com",
        "kiwi.com", "kayak.com", "momondo.com", "expedia.com", "trip.com",
        "priceline.com", "orbitz.com", "travelocity.com", "cheaptickets.com",
        "edreams.com", "opodo.com", "gotogate.com", "mytrip.com", "justfly.com",
        "cheapoair.com", "flightnetwork.com", "budgetair.com", "bravofly.com",
        "lastminute.com", "hopper.com", "tripadvisor.com", "booking.com", "agoda.com",
        "hotels.com", "trivago.com", "airbnb.com", "vrbo.com", "hostelworld.com",
        "hotelscombined.com", "hoteltonight.com", "traveloka.com", "wego.com",
        "hotelplanner.com", "zenhotels.com", "marriott.com", "hilton.com",
        "hyatt.com", "ihg.com", "accor.com", "wyndhamhotels.com", "choicehotels.com",
        "bestwestern.com", "radissonhotels.com", "fourseasons.com", "nh-hotels.com",
        "melia.com", "barcelo.com", "hotelesestelar.com", "ghlhoteles.com",
        "hotelesdann.com", "hotelesdecameron.com", "movichhotels.com",
        "lasamericas.com.co", "hoteltequendama.com.co", "onvacation.com",
        "cosmoshoteles.com", "viajesfalabella.com.co", "volaris.com", "vivaaerobus.com",
        "airtransat.com", "condor.com", "ita-airways.com", "swiss.com",
    ];

    /// <summary>
    /// Keys compare with OrdinalIgnoreCase, so " Brazil " matches the "brazil" key once the caller
    /// has trimmed it.
    /// </summary>
    private static readonly Dictionary<string, string[]> DomainsByLocation = new(StringComparer.OrdinalIgnoreCase)
    {
        [Malaysia] = MalaysiaDomains,
        [Brazil] = BrazilDomains,
        [Colombia] = ColombiaDomains,
    };

    /// <summary>
    /// The blank check runs before Trim, so a null, empty or whitespace id returns false instead of
    /// throwing.
    /// </summary>
    public static bool IsSupportedLocationId(string locationId) =>
        !string.IsNullOrWhiteSpace(locationId) && DomainsByLocation.ContainsKey(locationId.Trim());

    /// <summary>
    /// Lowercasing gives the same case-insensitive match as the dictionary: " Brazil " becomes
    /// "brazil" and maps to "BR". An unknown id yields an empty string, not null.
    /// </summary>
    public static string GetCountryCode(string locationId) =>
        locationId.Trim().ToLowerInvariant() switch
        {
            Malaysia => "MY",
            Brazil => "BR",
            Colombia => "CO",
            _ => string.Empty,
        };

    /// <summary>
    /// The result is a new array, so a caller that edits it cannot change the shared static list.
    /// </summary>
    public static string[] BuildRouteSuffixes(string locationId)
    {
        // A blank id gets an empty array before any Trim call, and an unknown id gets one from the
        // TryGetValue branch.
        if (string.IsNullOrWhiteSpace(locationId))
            return [];
        return DomainsByLocation.TryGetValue(locationId.Trim(), out var domains)
            ? domains.ToArray()
            : [];
    }

    /// <summary>True when <paramref name="raw"/> host is part of the location's domain list (expects tunnel).</summary>
    public static bool RequiresTunnel(string locationId, string raw)
    {
        // For an unknown location, the result is false for every host, so nothing is sent through
        // the tunnel.
        if (!DomainsByLocation.TryGetValue(locationId.Trim(), out var required))
            return false;

        // The order of these steps matters for pasted list entries. For example, " *.agoda.com., "
        // goes through Trim to "*.agoda.com.,", TrimEnd(',') gives "*.agoda.com.", TrimStart('*')
        // gives ".agoda.com.", TrimStart('.') gives "agoda.com." and the final TrimEnd('.') gives
        // "agoda.com". The comma has to go before the trailing dot can be removed, and the star
        // before the leading dot.
        var domain = raw.Trim().TrimEnd(',').TrimStart('*').TrimStart('.').TrimEnd('.');
        return required.Any(r =>
            domain.Equals(r, StringComparison.OrdinalIgnoreCase) ||
            domain.EndsWith("." + r, StringComparison.OrdinalIgnoreCase));
    }
}
