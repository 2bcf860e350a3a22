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
    private const int IOC_VENDOR = 0x18000000;

    /// <summary>
    /// The platform's vendor codes, each with only the IOC_IN direction bit: records query 220,
    /// records set 222, context query 221.
    /// </summary>
    public static readonly int SIO_QUERY_WFP_CONNECTION_REDIRECT_RECORDS =
        IOC_IN | IOC_VENDOR | 220;

    public static readonly int SIO_SET_WFP_CONNECTION_REDIRECT_RECORDS =
        IOC_IN | IOC_VENDOR | 222;

    public static readonly int SIO_QUERY_WFP_CONNECTION_REDIRECT_CONTEXT =
        IOC_IN | IOC_VENDOR | 221;
}
