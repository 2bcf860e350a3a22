namespace TelroRex.Core.Application.Ports;

public sealed class AuthTokenChangedEventArgs : EventArgs
{
    public AuthTokenChangedEventArgs(string? token) => Token = token;

    /// <summary>
    /// The new token; null when signed out.
    /// </summary>
    public string? Token { get; }
}
