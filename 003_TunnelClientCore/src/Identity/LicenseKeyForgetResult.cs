namespace Tunnel.ClientCore.Identity;

/// <summary>What forgetting the stored keys achieved: how many key files were deleted, and which files could not be.</summary>
public sealed record LicenseKeyForgetResult(int Deleted, IReadOnlyList<string> FailedFiles)
{
    /// <summary>Whether every file was removed.</summary>
    public bool AllRemoved => FailedFiles.Count == 0;
}
