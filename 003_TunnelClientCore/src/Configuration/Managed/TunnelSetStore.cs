/*
 * Keeps one YAML tunnel-set file on disk and guards every change with a sibling ".lock" file, an
 * optimistic revision check and, where it can, a write-to-temp-then-move replacement. Read derives
 * a revision from the file identity and a hash of its bytes, so a change to either the content or
 * the file identity counts as a change. The load methods record the revision that Save and Delete
 * later compare against. ApplyRemote and ApplyRemoteUnderLease compare against the revision
 * carried in the request instead. Commit is the single write path and reports Stored, Conflict,
 * Rejected or Unknown, where Unknown means the target may already have been replaced.
 */
using Tunnel2.TunnelServer.Infrastructure.Contracts;

namespace Tunnel.ClientCore.Configuration.Managed;

internal sealed class TunnelSetStore
{
    /// <summary>
    /// 1,048,576 bytes (1 MiB); the limit applies only to strict remote reads, while ordinary reads
    /// are bounded only by the checked int cast in Read.
    /// </summary>
    private const int MaxConfigBytes = 1048576;

    private readonly string _path;
    private readonly Action<string>? _checkpoint;
    /// <summary>
    /// Null until the first LoadSnapshot, and while it is null Save and Delete skip their conflict
    /// check; a successful Save or Delete updates it, so repeated saves from the same instance do
    /// not conflict with themselves.
    /// </summary>
    private string? _loadedRevision;
    internal ManagedTunnelSetPolicy Policy { get; }

    internal TunnelSetStore(string path, Action<string>? checkpoint = null, ManagedTunnelSetPolicy? policy = null)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Config path is required.", nameof(path));
        // The lock path and temp path are both derived from this absolute path, so relative inputs
        // that name the same file share one lock.
        _path = System.IO.Path.GetFullPath(path);
        _checkpoint = checkpoint;
        Policy = policy ?? ManagedTunnelSetPolicy.ForCli(null, false);
    }

    public string Path { get => _path; }

    public bool Exists { get => File.Exists(_path); }

    /// <summary>
    /// Goes through LoadSnapshot so that the revision is recorded for the next Save.
    /// </summary>
    public TunnelSetSpec LoadForEdit() => LoadSnapshot().Set;

    internal TunnelConfigurationSnapshot LoadSnapshot()
    {
        var snapshot = Read();
        _loadedRevision = snapshot.Revision;
        return snapshot;
    }

    /// <summary>
    /// Managed loads read strictly and refuse linked paths, and they leave _loadedRevision
    /// untouched, so they never arm or disarm the Save conflict check.
    /// </summary>
    internal TunnelConfigurationSnapshot LoadManagedRunSnapshot() => Read(strictRemote: true, runtime: true);
    internal TunnelConfigurationSnapshot LoadManagedRawSnapshot() => Read(strictRemote: true);

    /// <summary>
    /// Takes the writer lease, re-reads the file and compares its revision with the one loaded
    /// earlier; only then does it commit and adopt the new revision.
    /// </summary>
    public void Save(TunnelSetSpec set)
    {
        ArgumentNullException.ThrowIfNull(set);
        using var lease = Lock();
        var current = Read();
        if (_loadedRevision is not null && _loadedRevision != current.Revision) throw new TunnelSetSpecException("Config changed since it was loaded; reload and try again.");
        // The write is atomic only when the lease is verified and the path is neither a link nor
        // missing a native identity; allowLegacyFallback also lets Commit drop to an in-place
        // rewrite when the temp file cannot be created.
        var result = Commit(set, current.Revision, atomic: lease.Verified && !IsLegacyAlias(), allowLegacyFallback: true);
        // Unknown gets its own message because the file may already hold the new content even
        // though the call reports failure.
        if (result.Status != TunnelConfigurationStoreStatus.Stored) throw new TunnelSetSpecException(result.Status == TunnelConfigurationStoreStatus.Unknown ? "Config write outcome is unknown; reload before changing it again." : "Config changed or could not be saved; reload before trying again.");
        _loadedRevision = result.Revision;
    }

    public void Delete()
    {
        using var _ = Lock();
        var current = Read();
        if (_loadedRevision is not null && _loadedRevision != current.Revision) throw new TunnelSetSpecException("Config changed since it was loaded; reload before deleting it.");
        // After the delete, Read returns the "absent" revision, so a later Save from this instance
        // conflicts if another process has recreated the file in the meantime.
        File.Delete(_path); _loadedRevision = Read().Revision;
    }

    internal TunnelConfigurationStoreResult ApplyRemote(Guid tunnelId, RemoteConfigurationRequest request)
    {
        try
        {
            // A verified lease is required, so the lock does not fall back to a weaker lease; any
            // exception here, including a lock timeout, becomes Rejected.
            using var _ = Lock(requireVerified: true); return ApplyRemoteUnderLease(tunnelId, request);
        }
        catch { return new(TunnelConfigurationStoreStatus.Rejected); }
    }

    /// <summary>
    /// Lets a caller run ApplyRemoteUnderLease together with its own steps under one verified
    /// lease.
    /// </summary>
    internal TunnelConfigurationStoreResult WithRemoteLease(Func<TunnelConfigurationStoreResult> action)
    {
        using var _ = Lock(requireVerified: true);
        return action();
    }

    internal TunnelConfigurationStoreResult ApplyRemoteUnderLease(Guid tunnelId, RemoteConfigurationRequest request, Func<bool>? admission = null, Action<TunnelConfigurationCommitProof>? prepareCommit = null)
    {
        // The flag turns true only after ValidateRawCandidate returns, so an exception after
        // validation maps to Unknown and anything earlier maps to Rejected.
        var validated = false;
        try
        {
            Policy.EnsureWriteAdmission();
            var current = Read(strictRemote: true);
            // Remote edits need a file with a native identity (a non-null identity from
            // TunnelConfigFileIdentity.Read) and a non-empty tunnel id; an absent file has no
            // native identity and is therefore rejected.
            if (!current.NativeIdentity || tunnelId == Guid.Empty) return new(TunnelConfigurationStoreStatus.Rejected);
            if (current.Revision != request.ExpectedRevision) return new(TunnelConfigurationStoreStatus.Conflict) { ConflictReason = TunnelConfigurationConflictReason.Revision };
            // Exactly one match is required; zero matches and duplicate ids are both rejected.
            var targets = current.Set.Tunnels.Where(x => x.TunnelId == tunnelId).ToArray(); if (targets.Length != 1) return new(TunnelConfigurationStoreStatus.Rejected);
            var prepared = request.Prepare(targets[0], current.Revision);
            if (prepared.Status != RemoteConfigurationPreparationStatus.Prepared) return new(TunnelConfigurationStoreStatus.Rejected);
            // Entries are matched by reference, so only the selected entry is swapped, and tunnel
            // order and every other entry stay as they were.
            var candidate = current.Set with { Tunnels = current.Set.Tunnels.Select(x => ReferenceEquals(x, targets[0]) ? prepared.Candidate : x).ToArray() };
            Policy.ValidateRawCandidate(candidate); validated = true;
            return Commit(candidate, current.Revision, atomic: true, admission: admission, prepareCommit: prepareCommit);
        }
        catch { return new(validated ? TunnelConfigurationStoreStatus.Unknown : TunnelConfigurationStoreStatus.Rejected); }
    }

    /// <summary>
    /// Writes the serialized set and publishes it only if the on-disk revision still equals
    /// expected. attempted marks the point after which the target may have changed, and from then
    /// on any exception reports Unknown instead of Rejected.
    /// </summary>
    private TunnelConfigurationStoreResult Commit(TunnelSetSpec set, string expected, bool atomic = true, bool allowLegacyFallback = false, Func<bool>? admission = null, Action<TunnelConfigurationCommitProof>? prepareCommit = null)
    {
        string? temp = null;
        var attempted = false;
        try
        {
            // A read-only attribute, or a missing owner write bit on non-Windows systems, rejects
            // the write before any bytes are produced.
            if (File.Exists(_path) && ((File.GetAttributes(_path) & FileAttributes.ReadOnly) != 0 || (!OperatingSystem.IsWindows() && (File.GetUnixFileMode(_path) & UnixFileMode.UserWrite) == 0))) return new(TunnelConfigurationStoreStatus.Rejected);
            var bytes = System.Text.Encoding.UTF8.GetBytes(Policy.SerializeRaw(set));
            if (!atomic)
            {
                _checkpoint?.Invoke("before-replace");
                if (Read().Revision != expected) return new(TunnelConfigurationStoreStatus.Conflict) { ConflictReason = TunnelConfigurationConflictReason.Revision };
                // The flag is set before FileMode.Create truncates the target, so a failure during
                // the rewrite is reported as Unknown.
                attempted = true;
                using (var stream = new FileStream(_path, FileMode.Create, FileAccess.Write, FileShare.Read))
                {
                    stream.Write(bytes);
                    stream.Flush(flushToDisk: true);
                }
                _checkpoint?.Invoke("after-replace");
                return new(TunnelConfigurationStoreStatus.Stored, Read().Revision);
            }
            Policy.EnsureWriteAdmission();
            // A unique name beside the target keeps the later File.Move inside the same directory,
            // and CreateNew below fails if the name already exists.
            temp = _path + ".tmp-" + Guid.NewGuid().ToString("N");
            // With prepareCommit the temp file stays readable and shareable for reading, so a
            // commit proof can be taken from the stream and the file reopened by name before the
            // move; it also shares delete, because the handle is still open when the file is
            // renamed.
            var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = prepareCommit is null ? FileAccess.Write : FileAccess.ReadWrite, Share = prepareCommit is null ? FileShare.None : FileShare.Read | FileShare.Delete };
            if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            FileStream tempStream;
            try { tempStream = new(temp, options); }
            catch (UnauthorizedAccessException) when (allowLegacyFallback) { return Commit(set, expected, atomic: false); }
            using (tempStream)
            {
                tempStream.Write(bytes);
                tempStream.Flush(flushToDisk: true);
                // Without prepareCommit the handle is closed before the move; the later using
                // disposal is then a no-op.
                if (prepareCommit is null) tempStream.Dispose();
                string? identity = null;
                if (prepareCommit is not null)
                {
                    // The identity and proof are captured while the handle is still open, and
                    // prepareCommit hands the proof to the caller so that RecoverRemoteCommit can
                    // later match it if the outcome is Unknown.
                    identity = TunnelConfigFileIdentity.Read(tempStream.SafeFileHandle);
                    var tempProof = TunnelConfigFileIdentity.ReadCommitProof(tempStream);
                    if (tempProof is null || identity is null) return new(TunnelConfigurationStoreStatus.Rejected);
                    prepareCommit(tempProof);
                }
                _checkpoint?.Invoke("before-replace");
                // Refuse a lost optimistic-concurrency check before this instance publishes over a changed selected file.
                if (Read().Revision != expected) return new(TunnelConfigurationStoreStatus.Conflict) { ConflictReason = TunnelConfigurationConflictReason.Revision };
                if (prepareCommit is not null)
                {
                    // Before publishing, the temp name must not be a link, and both the open
                    // handle and a fresh open by name must still report the captured identity;
                    // otherwise the path may point at a different file.
                    RefuseLink(temp);
                    using var namedTemp = new FileStream(temp, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    if (TunnelConfigFileIdentity.Read(tempStream.SafeFileHandle) != identity || TunnelConfigFileIdentity.Read(namedTemp.SafeFileHandle) != identity) return new(TunnelConfigurationStoreStatus.Unknown);
                }
                // The caller's admission check runs last before the move, and refusing here
                // reports Unknown.
                if (admission is not null && !admission()) return new(TunnelConfigurationStoreStatus.Unknown);
                Policy.EnsureWriteAdmission();
                attempted = true;
                File.Move(temp, _path, overwrite: true);
                // Cleared so the finally block does not delete a name that now belongs to the
                // published file.
                temp = null;
                _checkpoint?.Invoke("after-replace");
                var after = Read();
                // The bytes are compared after the move; if another writer replaced the file in
                // between, the result is Unknown even though the move succeeded.
                if (!File.ReadAllBytes(_path).AsSpan().SequenceEqual(bytes)) return new(TunnelConfigurationStoreStatus.Unknown);
                return new(TunnelConfigurationStoreStatus.Stored, after.Revision);
            }
        }
        catch { return new(attempted ? TunnelConfigurationStoreStatus.Unknown : TunnelConfigurationStoreStatus.Rejected); }
        finally { if (temp is not null) { try { File.Delete(temp); } catch { } } }
    }

    /// <summary>
    /// Decides whether an earlier commit with an unknown outcome landed: the current file must
    /// carry the proof given to prepareCommit, and strict reads before and after must agree on the
    /// revision with a native identity. Every other outcome, including any exception, stays
    /// Unknown.
    /// </summary>
    internal TunnelConfigurationStoreResult RecoverRemoteCommit(TunnelConfigurationCommitProof expected)
    {
        try
        {
            if (!expected.Valid()) return new(TunnelConfigurationStoreStatus.Unknown);
            var before = Read(strictRemote: true);
            using var file = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var proof = TunnelConfigFileIdentity.ReadCommitProof(file);
            if (proof is null || proof != expected) return new(TunnelConfigurationStoreStatus.Unknown);
            var after = Read(strictRemote: true);
            return before.NativeIdentity && after.Revision == before.Revision
                ? new(TunnelConfigurationStoreStatus.Stored, after.Revision)
                : new(TunnelConfigurationStoreStatus.Unknown);
        }
        catch { return new(TunnelConfigurationStoreStatus.Unknown); }
    }

    /// <summary>
    /// A missing file yields an empty set with the revision "absent" and no native identity.
    /// </summary>
    private TunnelConfigurationSnapshot Read(bool strictRemote = false, bool runtime = false)
    {
        if (!File.Exists(_path)) return new(new() { Tunnels = [] }, "absent", false, null);
        if (strictRemote) RefuseLink(_path);
        using var file = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // The identity of this handle is compared after the read, both with the same handle and
        // with a fresh open by name.
        var identity = TunnelConfigFileIdentity.Read(file.SafeFileHandle);
        // Bound resource consumption before trusting a metadata-only length value or retaining an unbounded buffer.
        if (strictRemote && file.Length > MaxConfigBytes) throw new IOException("Config exceeds the supported edit size.");
        // For non-strict reads, a length above int.MaxValue makes the checked cast throw
        // OverflowException.
        var buffer = new byte[checked((int)file.Length)];
        file.ReadExactly(buffer);
        // Reading one more byte than the recorded length means the file grew while it was being
        // read.
        if (file.ReadByte() != -1) throw new IOException("Config grew while reading.");
        if ((strictRemote && buffer.Length > MaxConfigBytes) || TunnelConfigFileIdentity.Read(file.SafeFileHandle) != identity) throw new IOException("Config changed while reading.");
        if (strictRemote) RefuseLink(_path);
        // A different identity on a fresh open means the name now refers to another file, for
        // example one put in place by a concurrent replace.
        using (var currentFile = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            if (TunnelConfigFileIdentity.Read(currentFile.SafeFileHandle) != identity) throw new IOException("Config identity changed while reading.");
        // Files without a native identity fall back to creation time, write time and length.
        var strictIdentity = identity ?? $"basic:{File.GetCreationTimeUtc(_path).Ticks}:{File.GetLastWriteTimeUtc(_path).Ticks}:{buffer.Length}";
        // revision = hex(SHA-256(identity + ":" + hex(SHA-256(bytes)))); identical bytes published
        // under a new identity after a replace still produce a new revision.
        var revision = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(strictIdentity + ":" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(buffer)))));
        using var reader = new StreamReader(new MemoryStream(buffer), System.Text.Encoding.UTF8, true);
        var yaml = reader.ReadToEnd();
        // The strict raw parse is also returned as the snapshot's fourth value, which is null for
        // non-strict reads.
        var rawStrict = strictRemote ? Policy.ParseRaw(yaml, strict: true) : null;
        var set = runtime ? Policy.ParseRuntime(yaml, strict: strictRemote) : rawStrict ?? Policy.ParseRaw(yaml, strict: false);
        return new(set, revision, identity is not null, rawStrict);
    }

    /// <summary>
    /// True when the path is a link or its handle reports no native identity, which makes Save use
    /// the in-place write.
    /// </summary>
    private bool IsLegacyAlias()
    {
        if (!File.Exists(_path)) return false;
        if (new FileInfo(_path).LinkTarget is not null) return true;
        using var file = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return TunnelConfigFileIdentity.Read(file.SafeFileHandle) is null;
    }

    /// <summary>
    /// Locks a ".lock" file next to the link's final target, so writers reaching the file through
    /// the link and directly share one lock. IOExceptions are retried every 10 ms for up to 5
    /// seconds, and after that the exception propagates.
    /// </summary>
    private WriterLease Lock(bool requireVerified = false)
    {
        Policy.EnsureWriteAdmission();
        var selected = new FileInfo(_path); var locking = selected.LinkTarget is null ? _path : selected.ResolveLinkTarget(returnFinalTarget: true)?.FullName ?? _path;
        // Managed runs are publish-only: refusing a missing directory avoids recreating storage after rmdir or sentinel loss.
        var directory = System.IO.Path.GetDirectoryName(locking)!; if (Policy.RequiresWriteAdmission) { if (!Directory.Exists(directory)) throw new IOException("Managed directory unavailable."); } else if (OperatingSystem.IsWindows()) Directory.CreateDirectory(directory); else Directory.CreateDirectory(directory, UnixFileMode.UserExecute | UnixFileMode.UserRead | UnixFileMode.UserWrite);
        var lockPath = locking + ".lock"; RefuseLink(lockPath);
        var options = new FileStreamOptions { Mode = FileMode.OpenOrCreate, Access = FileAccess.ReadWrite, Share = FileShare.None };
        if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        var start = System.Diagnostics.Stopwatch.StartNew();
        while (true)
        {
            try
            {
                Policy.EnsureWriteAdmission(); var stream = new FileStream(lockPath, options);
                // The lease is marked verified only if AcquireExclusiveLease reports it, and the
                // POSIX fallback is allowed only when a verified lease is not required. On failure
                // the stream is disposed so the lock file is not held.
                try { RefuseLink(lockPath); TunnelConfigFileIdentity.Read(stream.SafeFileHandle); var verified = TunnelConfigFileIdentity.AcquireExclusiveLease(stream.SafeFileHandle, allowUnsupported: !requireVerified); return new WriterLease(stream, verified); }
                catch { stream.Dispose(); throw; }
            }
            catch (UnauthorizedAccessException) when (!requireVerified)
            {
                // No write capability, so no replacement can be interleaved; mark weaker compatibility explicitly.
                return new WriterLease(null, verified: false);
            }
            catch (IOException) when (start.Elapsed < TimeSpan.FromSeconds(5)) { Thread.Sleep(10); }
        }
    }

    /// <summary>
    /// Throws for any path that is itself a link, so edits never follow a link planted at the
    /// config, lock or temp name.
    /// </summary>
    private static void RefuseLink(string path) { if (new FileInfo(path).LinkTarget is not null) throw new IOException("Linked config paths are not editable."); }
    internal static string IdentityEnv(string name) => "${" + name + "}";
    /// <summary>
    /// Owns the lock stream and releases the lock when disposed; the stream is null when the lock
    /// file could not be opened for writing.
    /// </summary>
    private sealed class WriterLease : IDisposable { private FileStream? _stream; private bool _verified; public WriterLease(FileStream? stream, bool verified) { _stream=stream; _verified=verified; } internal bool Verified { get=>_verified; } public void Dispose()=>_stream?.Dispose(); }
}
