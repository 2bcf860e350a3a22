using TelroRex.Core.Domain.Entities;

namespace TelroRex.ViewModels;

/// <summary>
/// Item de servidor para exibição na lista do dashboard.
/// </summary>
/// <param name="Server">Entidade do servidor.</param>
/// <param name="DisplayPing">Ping exibido no card (live ou cached).</param>
/// <param name="IsCached">Indica se o ping é de cache.</param>
public sealed record ServerOptionItem(
    VpnServerEntity Server,
    int? DisplayPing,
    bool IsCached)
{
    /// <summary>
    /// Flag and name are joined by one space; an empty flag leaves a leading space.
    /// </summary>
    public string DisplayName => $"{Server.Flag} {Server.Name}";
}
