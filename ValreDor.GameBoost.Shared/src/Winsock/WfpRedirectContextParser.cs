/*
 * Reads the original remote and local endpoints from a WFP redirect context buffer holding two
 * 128-byte socket address storages, remote at offset 0 and local at offset 128, each decoded with
 * SockaddrStorage.ToEndPoint.
 */
using System.Net;
using System;
using System.Runtime.InteropServices;

namespace ValreDor.GameBoost.Shared.Winsock;

public static class WfpRedirectContextParser
{
    public const int ContextSizeBytes = 256;

    public static bool TryParseOriginalRemoteEndPoint(ReadOnlySpan<byte> redirectContext, out IPEndPoint? originalRemote)
    {
        originalRemote = null;

        // Only the first 128 bytes are needed here, while the local parse needs all 256, so a
        // 200-byte buffer yields a remote endpoint but no local one.
        if (redirectContext.Length < 128)
        {
            return false;
        }

        // Remote sockaddr at offset 0
        var remote = MemoryMarshal.Read<SockaddrStorage>(redirectContext.Slice(0, 128));
        // Returns false with a null endpoint when the family is neither IPv4 nor IPv6.
        originalRemote = remote.ToEndPoint();
        return originalRemote != null;
    }

    public static bool TryParseOriginalLocalEndPoint(ReadOnlySpan<byte> redirectContext, out IPEndPoint? originalLocal)
    {
        originalLocal = null;

        if (redirectContext.Length < ContextSizeBytes)
        {
            return false;
        }

        // Local sockaddr at offset 128
        var local = MemoryMarshal.Read<SockaddrStorage>(redirectContext.Slice(128, 128));
        originalLocal = local.ToEndPoint();
        return originalLocal != null;
    }
}
