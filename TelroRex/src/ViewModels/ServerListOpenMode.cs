namespace TelroRex.ViewModels;

/// <summary>
/// How the server list is opened: to browse, or to pick a server for a caller.
/// </summary>
public enum ServerListOpenMode
{
    Browse,
    Selection
}
