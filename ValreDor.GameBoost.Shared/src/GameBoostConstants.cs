/*
 * Shared constants: versions for the stored schema and the IPC protocol, the named pipe name,
 * ProgramData directory names, and fixed GUIDs with display names for a WFP provider, sublayer and
 * IPv4 and IPv6 callouts.
 */
using System;

namespace ValreDor.GameBoost.Shared;

public static class GameBoostConstants
{
    /// <summary>
    /// Const values are copied into each referencing assembly at compile time, so changing one
    /// means rebuilding every consumer.
    /// </summary>
    public const int SchemaVersion = 1;
    public const int IpcProtocolVersion = 1;

    public const string PipeName = "ValreDor.GameBoost";

    public const string ProgramDataCompanyDirName = "ValreDor";
    public const string ProgramDataFeatureDirName = "gameboost";

    // Stable IDs (do not change once deployed).
    public static readonly Guid ProviderKey = Guid.Parse("8c2b0a8b-1b4e-4c7e-9b8a-68d3a5a6d2f1");
    public static readonly Guid SublayerKey = Guid.Parse("3f8e1b0e-7a83-4e0e-8b64-6b6e0f5a9c2a");
    public static readonly Guid CalloutKeyV4 = Guid.Parse("d3a3d9b8-2a42-4ce9-9c95-2a0a74a2c3a4");
    public static readonly Guid CalloutKeyV6 = Guid.Parse("e0b7c7ce-5d65-4a29-a712-edbf2337b8c9");

    public const string DisplayNameProvider = "ValreDor GameBoost (WFP)";
    public const string DisplayNameSublayer = "ValreDor GameBoost (Redirect)";
    public const string DisplayNameCalloutV4 = "ValreDor GameBoost Callout V4";
    public const string DisplayNameCalloutV6 = "ValreDor GameBoost Callout V6";
}
