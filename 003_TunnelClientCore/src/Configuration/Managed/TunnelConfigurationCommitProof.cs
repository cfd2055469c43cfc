/*
 * Describes the committed managed-state file by its platform identity tuple, birth and modified
 * times, size and SHA-256 digest. Every property must be present when the record is read from
 * JSON. ValidMetadata checks the schema version, platform and value ranges. Valid builds on it and
 * adds the digest format check, so a proof fails as a whole if either part fails.
 */
using System;
using System.Linq;

namespace Tunnel.ClientCore.Configuration.Managed;

/// <summary>
/// Native identity and content digest proof of the committed managed-state file.
/// </summary>
internal sealed record TunnelConfigurationCommitProof
{
    /// <summary>
    /// Current proof-schema version.
    /// </summary>
    public const int CurrentVersion = 1;

    /// <summary>
    /// Maximum committed file size in bytes.
    /// </summary>
    public const int MaximumFileBytes = 1_048_576;

    /// <summary>
    /// Proof-schema version.
    /// </summary>
    [System.Text.Json.Serialization.JsonRequired]
    public int V { get; init; } = CurrentVersion;

    /// <summary>
    /// Platform schema whose identity tuple is populated.
    /// </summary>
    [System.Text.Json.Serialization.JsonRequired]
    public string Platform { get; init; } = "";

    /// <summary>
    /// Device identifier of the committed file.
    /// </summary>
    [System.Text.Json.Serialization.JsonRequired]
    public ulong Device { get; init; }

    /// <summary>
    /// Device minor number of the committed file.
    /// </summary>
    [System.Text.Json.Serialization.JsonRequired]
    public uint DeviceMinor { get; init; }

    /// <summary>
    /// Inode of the committed file.
    /// </summary>
    [System.Text.Json.Serialization.JsonRequired]
    public ulong Inode { get; init; }

    /// <summary>
    /// Birth time seconds of the committed file.
    /// </summary>
    [System.Text.Json.Serialization.JsonRequired]
    public long BirthSeconds { get; init; }

    /// <summary>
    /// Birth time subsecond component.
    /// </summary>
    [System.Text.Json.Serialization.JsonRequired]
    public uint BirthNanoseconds { get; init; }

    /// <summary>
    /// Modified time seconds of the committed file.
    /// </summary>
    [System.Text.Json.Serialization.JsonRequired]
    public long ModifiedSeconds { get; init; }

    /// <summary>
    /// Modified time subsecond component.
    /// </summary>
    [System.Text.Json.Serialization.JsonRequired]
    public uint ModifiedNanoseconds { get; init; }

    /// <summary>
    /// Regular-file size of the committed file.
    /// </summary>
    [System.Text.Json.Serialization.JsonRequired]
    public long Size { get; init; }

    /// <summary>
    /// Hexadecimal SHA-256 digest of the committed content.
    /// </summary>
    [System.Text.Json.Serialization.JsonRequired]
    public string Sha256 { get; init; } = "";

    /// <summary>
    /// Accepts only version 1 and a platform of "linux" or "darwin". It needs a nonzero inode, a
    /// birth time after the epoch and nanosecond parts below one billion. Size must lie between 0
    /// and MaximumFileBytes inclusive, so a 1,048,577-byte file fails. Device and DeviceMinor are
    /// not checked here. A default-built proof fails because Platform is empty and Inode is 0.
    /// </summary>
    internal bool ValidMetadata() =>
        V == CurrentVersion &&
        Platform is "linux" or "darwin" &&
        Inode is not 0 &&
        BirthSeconds > 0 &&
        BirthNanoseconds < 1_000_000_000U &&
        ModifiedSeconds >= 0 &&
        ModifiedNanoseconds < 1_000_000_000U &&
        Size >= 0 &&
        Size <= MaximumFileBytes;

    /// <summary>
    /// Also requires Sha256 to be exactly 64 hex characters, in either case, since Uri.IsHexDigit
    /// accepts both. A null Sha256 makes the null-conditional length test false instead of
    /// throwing, and the default empty string fails.
    /// </summary>
    internal bool Valid() =>
        ValidMetadata() &&
        Sha256?.Length is 64 &&
        Sha256.All(Uri.IsHexDigit);
}
