/*
 * Builds a ProcessStartInfo that launches a downloaded installer after checking its Authenticode
 * signature through WinVerifyTrust and, for downloads, an optional SHA-256 checksum. The public
 * entry points all lead into the internal CreateStartInfo. It resolves the path, runs
 * VerifyAuthenticode unless the file is an .appinstaller, and then picks a launcher by extension.
 * A verified checksum, or a caller's word that one was checked, relaxes only one case: an unsigned
 * file is accepted, while expired, untrusted or other failures still throw. GetUserFacingError
 * turns the exceptions raised here, and a canceled elevation, into short messages.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace TelroRex.Core.Infrastructure.Updates;

public static class UpdateInstallerLauncher
{
    /// <summary>
    /// These are HRESULT values compared against WinVerifyTrust's int result. They exceed
    /// int.MaxValue, so every comparison casts them with unchecked.
    /// </summary>
    private const uint TrustENosignature = 0x800B0100;
    private const uint CertEExpired = 0x800B0101;
    private const uint CertEUntrustedroot = 0x800B0109;
    private const uint CryptERevocationOffline = 0x80092013;
    private const uint CryptENoRevocationCheck = 0x80092012;

    public static ProcessStartInfo CreateStartInfo(string installerPath)
    {
        // This path has no checksum, so a missing signature is never tolerated.
        return CreateStartInfo(installerPath, verifySignature: true);
    }

    public static ProcessStartInfo CreateStartInfoForVerifiedDownload(string installerPath, string expectedChecksum)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(installerPath);

        return CreateStartInfoForVerifiedDownload(installerPath, expectedChecksum, checksumAlreadyVerified: false);
    }

    public static ProcessStartInfo CreateStartInfoForVerifiedDownload(
        string installerPath,
        string expectedChecksum,
        bool checksumAlreadyVerified)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(installerPath);

        var hasChecksum = !string.IsNullOrWhiteSpace(expectedChecksum);
        // HasExpectedSha256 runs only when a checksum was given, so with none the file is not read
        // here.
        var checksumMatches = hasChecksum && HasExpectedSha256(installerPath, expectedChecksum);
        // A supplied checksum that does not match throws before any signature check, even when
        // checksumAlreadyVerified is true.
        if (hasChecksum && !checksumMatches)
        {
            throw new InvalidOperationException("Downloaded file checksum verification failed.");
        }

        // Unsigned files are tolerated when this call matched the hash, or when no checksum was
        // passed and the caller vouches for an earlier check. A passed checksum always overrides
        // the flag.
        return CreateStartInfo(
            installerPath,
            verifySignature: true,
            allowUnsignedWithVerifiedChecksum: checksumMatches || (!hasChecksum && checksumAlreadyVerified));
    }

    internal static ProcessStartInfo CreateStartInfo(
        string installerPath,
        bool verifySignature,
        bool allowUnsignedWithVerifiedChecksum = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(installerPath);

        // GetFullPath makes a relative path absolute against the current directory, so the path
        // that is verified is the same string that is launched.
        var fullPath = Path.GetFullPath(installerPath);
        // The extension is lowercased so .MSI and .msi select the same branch.
        var extension = Path.GetExtension(fullPath).ToLowerInvariant();

        // .appinstaller files never reach WinVerifyTrust, even with verifySignature true.
        if (verifySignature && extension != ".appinstaller")
        {
            VerifyAuthenticode(fullPath, allowUnsignedWithVerifiedChecksum);
        }

        // .msi goes to msiexec and .msix or .appx to PowerShell's Add-AppxPackage, both elevated.
        // .appinstaller is shell-opened without runas. Any other extension is run itself,
        // elevated, with the fixed switch string.
        return extension switch
        {
            ".msi" => CreateElevatedStartInfo("msiexec.exe", $"/i \"{fullPath}\" /passive /norestart"),
            ".msix" or ".appx" => CreateElevatedStartInfo(
                "powershell.exe",
                $"-NoProfile -ExecutionPolicy Bypass -Command \"Add-AppxPackage -ForceApplicationShutdown -ForceUpdateFromAnyVersion -Path '{EscapePowerShellSingleQuoted(fullPath)}'\""),
            ".appinstaller" => new ProcessStartInfo(fullPath) { UseShellExecute = true },
            _ => CreateElevatedStartInfo(fullPath, "/SILENT /NORESTART /LOG /VALREDOR_RESTARTAPP=1")
        };
    }

    public static string GetUserFacingError(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        // A Win32Exception with native code 1223 is reported as a canceled elevation prompt.
        if (exception is Win32Exception { NativeErrorCode: 1223 })
        {
            return "User canceled the elevation prompt.";
        }

        // These tests match message text built in this class. The three result names come from
        // ValidateSignatureResult and are checked before the generic "signature" test, which would
        // otherwise catch every signature failure. The checksum message from
        // CreateStartInfoForVerifiedDownload contains no "signature", so it reaches the checksum
        // test.
        if (exception is InvalidOperationException signatureException)
        {
            if (signatureException.Message.Contains("TRUST_E_NOSIGNATURE", StringComparison.Ordinal))
            {
                return "Installer is not digitally signed. Contact support to get a signed build.";
            }

            if (signatureException.Message.Contains("CERT_E_EXPIRED", StringComparison.Ordinal))
            {
                return "The installer's code signing certificate has expired. Contact support.";
            }

            if (signatureException.Message.Contains("CERT_E_UNTRUSTEDROOT", StringComparison.Ordinal))
            {
                return "The installer's signing certificate is not trusted on this machine.";
            }

            if (signatureException.Message.Contains("signature", StringComparison.OrdinalIgnoreCase))
            {
                return "Installer signature verification failed. The file may be corrupted or tampered with.";
            }

            if (signatureException.Message.Contains("checksum", StringComparison.OrdinalIgnoreCase))
            {
                return "Downloaded installer checksum verification failed.";
            }

            if (signatureException.Message.Contains("size mismatch", StringComparison.OrdinalIgnoreCase))
            {
                return "Downloaded installer size verification failed.";
            }
        }

        // Anything unmatched falls back to the raw message, or to the exception type name when the
        // message is blank.
        return string.IsNullOrWhiteSpace(exception.Message)
            ? exception.GetType().Name
            : exception.Message;
    }

    private static void VerifyAuthenticode(string filePath, bool allowUnsignedWithVerifiedChecksum)
    {
        // cbStruct tells the native API which structure size is passed. hFile is zero, so the file
        // is opened by its path.
        var fileInfo = new WinTrustFileInfo
        {
            cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
            pcwszFilePath = filePath,
            hFile = IntPtr.Zero,
            pgKnownSubject = IntPtr.Zero
        };

        // The unmanaged copy must outlive both WinVerifyTrust calls, so it (and the path string it
        // holds) is released only in finally.
        var fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(fileInfo, fileInfoPtr, fDeleteOld: false);

            var actionId = new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
            var result = RunWinVerifyTrust(fileInfoPtr, ref actionId, checkRevocation: true);

            // If revocation status could not be obtained, verification repeats with revocation
            // off. An offline machine then still gets a signature check instead of a hard failure.
            if (result == unchecked((int)CryptERevocationOffline) || result == unchecked((int)CryptENoRevocationCheck))
            {
                result = RunWinVerifyTrust(fileInfoPtr, ref actionId, checkRevocation: false);
            }

            ValidateSignatureResult(result, allowUnsignedWithVerifiedChecksum);
        }
        finally
        {
            // DestroyStructure frees the native path string that StructureToPtr allocated, and
            // FreeHGlobal then frees the block itself.
            Marshal.DestroyStructure<WinTrustFileInfo>(fileInfoPtr);
            Marshal.FreeHGlobal(fileInfoPtr);
        }
    }

    internal static void ValidateSignatureResult(int result, bool allowUnsignedWithVerifiedChecksum)
    {
        // && binds tighter than ||, so this reads result == 0 || (no signature && allowed). For
        // example, 0x800B0100 with allow false falls through and throws naming
        // TRUST_E_NOSIGNATURE.
        if (result == 0 || result == unchecked((int)TrustENosignature) && allowUnsignedWithVerifiedChecksum)
        {
            return;
        }

        // Unknown codes are shown as eight hex digits of the int, so -1 becomes 0xFFFFFFFF.
        var resultName = unchecked((uint)result) switch
        {
            TrustENosignature => "TRUST_E_NOSIGNATURE",
            CertEExpired => "CERT_E_EXPIRED",
            CertEUntrustedroot => "CERT_E_UNTRUSTEDROOT",
            _ => $"0x{result:X8}"
        };

        // The message keeps the result name and the word "signature", which GetUserFacingError
        // searches for.
        throw new InvalidOperationException($"Installer signature verification failed ({resultName}). The file may be unsigned or tampered with.");
    }

    private static bool HasExpectedSha256(string filePath, string expectedChecksum)
    {
        // Input that normalizes to empty counts as a mismatch, which makes the caller throw.
        var normalizedChecksum = NormalizeSha256(expectedChecksum);
        if (string.IsNullOrWhiteSpace(normalizedChecksum))
        {
            return false;
        }

        using var stream = File.OpenRead(filePath);
        // Convert.ToHexString yields uppercase hex, so the comparison ignores case to accept
        // lowercase checksums.
        var hash = Convert.ToHexString(SHA256.HashData(stream));
        return hash.Equals(normalizedChecksum, StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeSha256(string expectedChecksum)
    {
        if (string.IsNullOrWhiteSpace(expectedChecksum))
        {
            return string.Empty;
        }

        var trimmed = expectedChecksum.Trim();
        // The prefix match ignores case. For example, "  SHA256: ab12 " becomes "ab12".
        return trimmed.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase)
            ? trimmed["sha256:".Length..].Trim()
            : trimmed;
    }

    private static int RunWinVerifyTrust(IntPtr fileInfoPtr, ref Guid actionId, bool checkRevocation)
    {
        // The revocation fields change together: whole chain plus the exclude-root flag on the
        // first pass, and none on the retry.
        var trustData = new WinTrustData
        {
            cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
            pPolicyCallbackData = IntPtr.Zero,
            pSIPClientData = IntPtr.Zero,
            dwUIChoice = WinTrustDataUIChoice.None,
            fdwRevocationChecks = checkRevocation
                ? WinTrustDataRevocationChecks.WholeChain
                : WinTrustDataRevocationChecks.None,
            dwUnionChoice = WinTrustDataUnionChoice.File,
            pFile = fileInfoPtr,
            dwStateAction = WinTrustDataStateAction.Verify,
            hWVTStateData = IntPtr.Zero,
            pwszURLReference = IntPtr.Zero,
            dwProvFlags = checkRevocation
                ? WinTrustDataProvFlags.RevocationCheckChainExcludeRoot
                : WinTrustDataProvFlags.RevocationCheckNone,
            dwUIContext = 0
        };

        // hWVTStateData starts at zero. The Verify call fills it, and the same trustData is passed
        // to the Close call so that state is released.
        var result = NativeMethods.WinVerifyTrust(IntPtr.Zero, ref actionId, ref trustData);

        trustData.dwStateAction = WinTrustDataStateAction.Close;
        // The Close result is ignored; only the Verify result is returned.
        NativeMethods.WinVerifyTrust(IntPtr.Zero, ref actionId, ref trustData);

        return result;
    }

    private static class NativeMethods
    {
        /// <summary>
        /// ExactSpelling stops the marshaler from probing A or W suffixed names, so the function
        /// binds by its plain name.
        /// </summary>
        [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", ExactSpelling = true)]
        internal static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WinTrustData pWVTData);
    }

    /// <summary>
    /// These bits mirror the native flags and are passed through unchanged; only the revocation
    /// flags are used here.
    /// </summary>
    [Flags]
    private enum WinTrustDataProvFlags : uint
    {
        UseIe4TrustFlag = 0x00000001,
        NoIe4ChainFlag = 0x00000002,
        NoPolicyUsageFlag = 0x00000004,
        RevocationCheckNone = 0x00000010,
        RevocationCheckEndCert = 0x00000020,
        RevocationCheckChain = 0x00000040,
        RevocationCheckChainExcludeRoot = 0x00000080,
        SaferFlag = 0x00000100,
        HashOnlyFlag = 0x00000200,
        UseDefaultOsverCheck = 0x00000400,
        LifetimeSigningFlag = 0x00000800,
        CacheOnlyUrlRetrieval = 0x00001000,
    }

    /// <summary>
    /// Each enum in this group is uint so it keeps the native DWORD width inside the marshaled
    /// structure.
    /// </summary>
    private enum WinTrustDataRevocationChecks : uint
    {
        None = 0x00000000,
        WholeChain = 0x00000001,
    }

    private enum WinTrustDataStateAction : uint
    {
        Ignore = 0x00000000,
        Verify = 0x00000001,
        Close = 0x00000002,
        AutoCache = 0x00000003,
        AutoCacheFlush = 0x00000004,
    }

    private enum WinTrustDataUIChoice : uint
    {
        All = 1,
        None = 2,
        NoBad = 3,
        NoGood = 4,
    }

    private enum WinTrustDataUnionChoice : uint
    {
        File = 1,
        Catalog = 2,
        Blob = 3,
        Signer = 4,
        Cert = 5,
    }

    /// <summary>
    /// Field order and sizes must match the native structure, because sequential layout is the only
    /// thing that maps them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustData
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public WinTrustDataUIChoice dwUIChoice;
        public WinTrustDataRevocationChecks fdwRevocationChecks;
        public WinTrustDataUnionChoice dwUnionChoice;
        public IntPtr pFile;
        public WinTrustDataStateAction dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public WinTrustDataProvFlags dwProvFlags;
        public uint dwUIContext;
    }

    /// <summary>
    /// CharSet.Unicode makes StructureToPtr marshal pcwszFilePath as a wide string pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint cbStruct;
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    /// <summary>
    /// runas with UseShellExecute requests elevation, which can show a prompt the user may cancel.
    /// </summary>
    private static ProcessStartInfo CreateElevatedStartInfo(string fileName, string arguments)
    {
        return new ProcessStartInfo(fileName, arguments)
        {
            UseShellExecute = true,
            Verb = "runas"
        };
    }

    /// <summary>
    /// Inside a PowerShell single-quoted string a quote is written twice, so a path such as
    /// C:\it's\a.msix stays one literal argument.
    /// </summary>
    private static string EscapePowerShellSingleQuoted(string value)
    {
        return value.Replace("'", "''", StringComparison.Ordinal);
    }
}
