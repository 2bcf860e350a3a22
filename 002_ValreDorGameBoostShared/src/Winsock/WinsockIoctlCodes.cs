namespace ValreDor.GameBoost.Shared.Winsock;

public static class WinsockIoctlCodes
{
    private const int IOC_IN = unchecked((int)0x80000000);
    private const int IOC_OUT = 0x40000000;
    /// <summary>
    /// Equals IOC_IN | IOC_OUT.
    /// </summary>
    private const int IOC_INOUT = unchecked((int)0xC0000000);
    private const int IOC_WS2 = 0x08000000;

    /// <summary>
    /// The records query and set share function number 12 and differ only in their direction bits.
    /// The context query uses 16.
    /// </summary>
    public static readonly int SIO_QUERY_WFP_CONNECTION_REDIRECT_RECORDS =
        IOC_INOUT | IOC_WS2 | 12;

    public static readonly int SIO_SET_WFP_CONNECTION_REDIRECT_RECORDS =
        IOC_IN | IOC_WS2 | 12;

    public static readonly int SIO_QUERY_WFP_CONNECTION_REDIRECT_CONTEXT =
        IOC_INOUT | IOC_WS2 | 16;
}
