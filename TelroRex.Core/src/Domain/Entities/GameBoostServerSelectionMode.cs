namespace TelroRex.Core.Domain.Entities;

/// <summary>
/// Server preference for GameBoost-capable connects: Auto picks a server automatically;
/// Manual requests an explicit server by id.
/// </summary>
public enum GameBoostServerSelectionMode
{
    /// <summary>
    /// Auto picks a server automatically; Manual uses an explicit server id.
    /// </summary>
    Auto,
    Manual
}
