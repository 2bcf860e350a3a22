/*
 * Exception type with a message-only constructor, adding nothing beyond Exception.
 */
using System;

namespace TelroRex.Core.Infrastructure.Srsp;

public sealed class SrspUnsupportedProtocolException : Exception
{
    public SrspUnsupportedProtocolException(string message) : base(message) { }
}
