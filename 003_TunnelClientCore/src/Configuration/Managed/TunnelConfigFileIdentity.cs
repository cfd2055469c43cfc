/*
 * Decides whether a configuration file and its parent folder may be written, and produces identity
 * stamps and commit proofs, by calling libc and reading raw stat structures at fixed offsets.
 * Descriptors are opened without following links, then statx or fstat on each descriptor yields
 * device, inode, times, size and, on Linux, mount id. Paths are reopened and stamps compared
 * again, so a file or folder replaced during the checks makes them fail. Commit proofs pair that
 * metadata with a SHA-256 of the exact bytes read, and a nonblocking flock gives an exclusive
 * lease.
 */
using System;
using System.IO;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;

namespace Tunnel.ClientCore.Configuration.Managed;

internal static class TunnelConfigFileIdentity
{
    /// <summary>
    /// With an empty path this flag makes statx describe the descriptor itself instead of resolving
    /// a name.
    /// </summary>
    private const int AT_EMPTY_PATH = 0x1000;
    /// <summary>
    /// Masks requested from statx; each caller also requires the returned mask to contain every
    /// requested bit, so a filesystem that cannot report one of them makes the read return null.
    /// </summary>
    private const uint StatxInodeIdentity = 975u;
    private const uint StatxProofIdentity = 4559u;
    private const uint StatxAuthority = 3023u;
    private const int O_RDONLY = 0;
    private const int O_RDWR = 2;
    private const int LINUX_O_NONBLOCK = 0x800;
    private const int LINUX_O_CLOEXEC = 0x80000;
    private const int DARWIN_O_NONBLOCK = 0x4;
    private const int DARWIN_O_NOFOLLOW = 0x100;
    private const int DARWIN_O_DIRECTORY = 0x100000;
    private const int DARWIN_O_CLOEXEC = 0x1000000;
    private const int S_IFMT = 0xF000;
    private const int S_IFDIR = 0x4000;
    private const int S_IWGRP = 0x10;
    private const int S_IWOTH = 0x2;
    private const int LOCK_EX = 2;
    private const int LOCK_NB = 4;
    private const int LINUX_ENOTSUP = 95;
    private const int DARWIN_ENOTSUP = 45;

    [DllImport("libc", SetLastError = true)]
    private static extern int open(string path, int flags);

    [DllImport("libc", SetLastError = true)]
    private static extern int statx(SafeFileHandle fd, string path, int flags, uint mask, [Out] byte[] buffer);

    /// <summary>
    /// On x64 macOS the fstat$INODE64 export fills the 64-bit-inode stat layout the offsets below
    /// assume; Arm64 plain fstat already uses it, so mac callers pick the export by architecture.
    /// </summary>
    [DllImport("libc", EntryPoint = "fstat$INODE64", SetLastError = true)]
    private static extern int FstatProof64(SafeFileHandle fd, [Out] byte[] buffer);

    [DllImport("libc", EntryPoint = "fstat", SetLastError = true)]
    private static extern int FstatProofArm64(SafeFileHandle fd, [Out] byte[] buffer);

    [DllImport("libc", SetLastError = true)]
    private static extern int flock(SafeFileHandle handle, int operation);

    [DllImport("libc", SetLastError = true)]
    private static extern int statx(int fd, string path, int flags, uint mask, [Out] byte[] buffer);

    [DllImport("libc", EntryPoint = "fstat$INODE64", SetLastError = true)]
    private static extern int fstat64(int fd, [Out] byte[] buffer);

    [DllImport("libc", SetLastError = true)]
    private static extern int fstat(int fd, [Out] byte[] buffer);

    [DllImport("libc")]
    private static extern uint getuid();

    /// <summary>
    /// Returns a stamp of the file's device, inode, change and modification times and size, or null
    /// when the platform is unsupported, the stat call fails or the file is not eligible; callers
    /// compare two stamps as strings to detect edits or replacement.
    /// </summary>
    internal static string Read(SafeFileHandle handle)
    {
        if (!BitConverter.IsLittleEndian || IntPtr.Size != 8 || (RuntimeInformation.ProcessArchitecture != Architecture.X64 && RuntimeInformation.ProcessArchitecture != Architecture.Arm64)) return null;
        if (!OperatingSystem.IsLinux() && !OperatingSystem.IsMacOS()) return null;
        var fd = checked((int)handle.DangerousGetHandle()); var bytes = new byte[256];
        try
        {
            if (OperatingSystem.IsLinux())
            {
                // Offsets follow the statx layout: mode 28, link count 16, uid 20, inode 32, size
                // 40, device major and minor 136 and 140; the 32 bytes from 96 hold the change and
                // modification timestamps.
                if (statx(fd, "", AT_EMPTY_PATH, StatxInodeIdentity, bytes) != 0 || (BitConverter.ToUInt32(bytes, 0) & StatxInodeIdentity) != StatxInodeIdentity) return null;
                if (!Eligible(BitConverter.ToUInt16(bytes, 28), BitConverter.ToUInt32(bytes, 16), BitConverter.ToUInt32(bytes, 20))) return null;
                return $"linux:{BitConverter.ToUInt32(bytes, 136)}:{BitConverter.ToUInt32(bytes, 140)}:{BitConverter.ToUInt64(bytes, 32)}:{Convert.ToHexString(bytes.AsSpan(96, 32))}:{BitConverter.ToUInt64(bytes, 40)}";
            }
            if (OperatingSystem.IsMacOS())
            {
                // Offsets follow the stat64 layout: device 0, mode 4, link count 6, inode 8, uid
                // 16, modification and change times in the 32 bytes from 48, size 96.
                if ((RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? fstat(fd, bytes) : fstat64(fd, bytes)) != 0) return null;
                if (!Eligible(BitConverter.ToUInt16(bytes, 4), BitConverter.ToUInt16(bytes, 6), BitConverter.ToUInt32(bytes, 16))) return null;
                return $"darwin:{BitConverter.ToInt32(bytes, 0)}:{BitConverter.ToUInt64(bytes, 8)}:{Convert.ToHexString(bytes.AsSpan(48, 32))}:{BitConverter.ToInt64(bytes, 96)}";
            }
        }
        catch (EntryPointNotFoundException) { return null; }
        catch (DllNotFoundException) { return null; }
        return null;
    }

    /// <summary>
    /// True only when file and parent pass every ownership, permission and link check and neither
    /// path was swapped meanwhile; any exception, such as a missing file or a refused no-follow
    /// open, gives false.
    /// </summary>
    internal static bool IsWritableConfiguration(string path)
    {
        try
        {
            path = Path.GetFullPath(path); var parent = Path.GetDirectoryName(path);
            // LinkTarget rejects a symbolic link at the file or its parent before any descriptor
            // is opened.
            if (new FileInfo(path).LinkTarget != null || new DirectoryInfo(parent!).LinkTarget != null) return false;
            using SafeFileHandle directory = OpenNativeDirectory(parent!); var stamp = WritableDirectoryStamp(directory); if (stamp is null) return false;
            // Opening read-write makes the open fail when the user cannot write the file, and the
            // no-follow flag refuses a link that appeared at the final component after the check
            // above.
            using var file = OpenNativeNode(path, false, true);
            var before = Read(file); if (before is null) return false;
            // The mode is read by path, so it counts only because the reopen comparisons below
            // confirm the path still names the same file. Owner read and write must be set and
            // group and other write clear: 0640 passes, 0620 fails.
            var mode = File.GetUnixFileMode(path); if ((mode & (UnixFileMode.UserWrite | UnixFileMode.UserRead)) != (UnixFileMode.UserWrite | UnixFileMode.UserRead) || (mode & (UnixFileMode.OtherWrite | UnixFileMode.GroupWrite)) != 0) return false;
            using var currentParent = OpenNativeDirectory(parent!); using var current = OpenNativeNode(path, false, true);
            // Both parent handles must stamp like the first, the held file must be unchanged and
            // the freshly opened file must match it; Linux also requires one shared mount.
            return WritableDirectoryStamp(directory) == stamp && WritableDirectoryStamp(currentParent) == stamp && Read(file) == before && Read(current) == before && (!OperatingSystem.IsLinux() || SameLinuxMount(file, directory, currentParent));
        }
        catch { return false; }
    }

    private static SafeFileHandle OpenNativeDirectory(string path) => OpenNativeNode(path, true);

    /// <summary>
    /// Failure throws IOException. On macOS O_DIRECTORY makes a non-directory fail, and
    /// non-blocking keeps the open from waiting on a FIFO placed at the path.
    /// </summary>
    private static SafeFileHandle OpenNativeNode(string path, bool directory, bool writable = false)
    {
        if (OperatingSystem.IsLinux()) return OpenLinuxNodeForAccess(path, directory, writable);
        if (!OperatingSystem.IsMacOS() || !BitConverter.IsLittleEndian || IntPtr.Size != 8 || (RuntimeInformation.ProcessArchitecture != Architecture.X64 && RuntimeInformation.ProcessArchitecture != Architecture.Arm64)) throw new IOException("Unsupported native directory.");
        var fd = open(path, (writable ? O_RDWR : O_RDONLY) | DARWIN_O_NONBLOCK | DARWIN_O_NOFOLLOW | DARWIN_O_CLOEXEC | (directory ? DARWIN_O_DIRECTORY : 0));
        if (fd < 0) throw new IOException("Directory descriptor unavailable.");
        return new SafeFileHandle(fd, true);
    }

    /// <summary>
    /// Returns null unless WritableDirectory accepts the mode and owner; the Linux stamp also
    /// carries the mount id, the macOS one holds device, inode, mode and uid.
    /// </summary>
    private static string WritableDirectoryStamp(SafeFileHandle handle)
    {
        if (OperatingSystem.IsLinux())
        {
            var node = ReadLinuxNode(handle);
            return node is null || !WritableDirectory(node.Mode, node.Uid) ? null : $"{node.Major}:{node.Minor}:{node.Inode}:{node.Mode}:{node.Uid}:{node.MountId}";
        }
        if (!OperatingSystem.IsMacOS()) return null;
        var bytes = new byte[256];
        if ((RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? FstatProofArm64(handle, bytes) : FstatProof64(handle, bytes)) != 0 || !WritableDirectory(BitConverter.ToUInt16(bytes, 4), BitConverter.ToUInt32(bytes, 16))) return null;
        return $"{BitConverter.ToUInt32(bytes, 0)}:{BitConverter.ToUInt64(bytes, 8)}:{BitConverter.ToUInt16(bytes, 4)}:{BitConverter.ToUInt32(bytes, 16)}";
    }

    /// <summary>
    /// Any null read gives false; otherwise mount id and device major and minor must agree across
    /// all three descriptors.
    /// </summary>
    private static bool SameLinuxMount(SafeFileHandle file, SafeFileHandle heldParent, SafeFileHandle currentParent)
    {
        var fileNode = ReadLinuxNode(file); var held = ReadLinuxNode(heldParent); var current = ReadLinuxNode(currentParent);
        return fileNode is not null && held is not null && current is not null && fileNode.MountId == held.MountId && fileNode.MountId == current.MountId && fileNode.Major == held.Major && fileNode.Minor == held.Minor && fileNode.Major == current.Major && fileNode.Minor == current.Minor;
    }

    /// <summary>
    /// Directory type, owned by the current uid, owner rwx all set, no group or other write: 0700
    /// and 0755 pass, 0775 fails on group write, 0500 on missing owner write.
    /// </summary>
    private static bool WritableDirectory(ushort mode, uint uid) => (mode & S_IFMT) == S_IFDIR && uid == getuid() && (mode & 0b111_000_000) == 0b111_000_000 && (mode & (S_IWGRP | S_IWOTH)) == 0;

    /// <summary>
    /// x64 and Arm64 Linux use different values for O_DIRECTORY and O_NOFOLLOW, so they are chosen
    /// by architecture; any other architecture throws.
    /// </summary>
    internal static int LinuxOpenFlags(Architecture architecture, bool directory)
    {
        var (directoryFlag, noFollow) = architecture switch
        {
            Architecture.X64 => (0x00010000, 0x00020000),
            Architecture.Arm64 => (0x00004000, 0x00008000),
            _ => throw new IOException("Unsupported Linux open ABI."),
        };
        return O_RDONLY | LINUX_O_CLOEXEC | LINUX_O_NONBLOCK | noFollow | (directory ? directoryFlag : 0);
    }

    internal static SafeFileHandle OpenLinuxNode(string path, bool directory) => OpenLinuxNodeForAccess(path, directory, false);

    private static SafeFileHandle OpenLinuxNodeForAccess(string path, bool directory, bool writable)
    {
        if (!OperatingSystem.IsLinux() || !BitConverter.IsLittleEndian || IntPtr.Size != 8 || (RuntimeInformation.ProcessArchitecture != Architecture.X64 && RuntimeInformation.ProcessArchitecture != Architecture.Arm64)) throw new IOException("Unsupported storage identity.");
        // O_RDONLY is zero, so OR-ing O_RDWR into the read-only base gives a read-write open that
        // keeps the no-follow and close-on-exec flags.
        var fd = open(path, LinuxOpenFlags(RuntimeInformation.ProcessArchitecture, directory) | (writable ? O_RDWR : 0));
        if (fd < 0) throw new IOException("Storage descriptor unavailable.");
        return new SafeFileHandle(fd, true);
    }

    /// <summary>
    /// Unlike Read, no eligibility check is applied; the mount id comes from offset 144, and a
    /// failed call, incomplete mask or missing libc export gives null.
    /// </summary>
    internal static LinuxNode ReadLinuxNode(SafeFileHandle handle)
    {
        if (!OperatingSystem.IsLinux() || !BitConverter.IsLittleEndian || IntPtr.Size != 8 || (RuntimeInformation.ProcessArchitecture != Architecture.X64 && RuntimeInformation.ProcessArchitecture != Architecture.Arm64)) return null;
        var bytes = new byte[256];
        try
        {
            if (statx(handle, "", AT_EMPTY_PATH, StatxProofIdentity, bytes) != 0 || (BitConverter.ToUInt32(bytes, 0) & StatxProofIdentity) != StatxProofIdentity) return null;
            return new LinuxNode(BitConverter.ToUInt16(bytes, 28), BitConverter.ToUInt32(bytes, 20), BitConverter.ToUInt32(bytes, 16), BitConverter.ToUInt32(bytes, 136), BitConverter.ToUInt32(bytes, 140), BitConverter.ToUInt64(bytes, 32), BitConverter.ToUInt64(bytes, 144));
        }
        catch (EntryPointNotFoundException) { return null; }
        catch (DllNotFoundException) { return null; }
    }

    internal static uint CurrentUnixUid() => getuid();

    /// <summary>
    /// Both stamp and metadata are read before and after the content and must match, so a change
    /// during the read gives null. Reading starts at position 0 and must hit end of file right
    /// after: with size 512, a 513th byte returns null, while a shorter file throws from
    /// ReadExactly.
    /// </summary>
    internal static TunnelConfigurationCommitProof ReadCommitProof(FileStream stream)
    {
        var before = Read(stream.SafeFileHandle);
        var metadata = CommitMetadata(stream.SafeFileHandle);
        if (before is null || metadata is null || !metadata.ValidMetadata()) return null;
        stream.Position = 0;
        // The checked cast throws OverflowException for sizes above int.MaxValue instead of
        // allocating a truncated buffer.
        var content = new byte[checked((int)metadata.Size)];
        stream.ReadExactly(content);
        if (stream.ReadByte() != -1 || Read(stream.SafeFileHandle) != before || CommitMetadata(stream.SafeFileHandle) != metadata) return null;
        return metadata with { Sha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(content)) };
    }

    /// <summary>
    /// Besides Eligible, permission bits must be exactly 0600, so 0640 or 0700 gives null.
    /// </summary>
    private static TunnelConfigurationCommitProof CommitMetadata(SafeFileHandle handle)
    {
        if (!BitConverter.IsLittleEndian || IntPtr.Size != 8 || (RuntimeInformation.ProcessArchitecture != Architecture.X64 && RuntimeInformation.ProcessArchitecture != Architecture.Arm64)) return null;
        var bytes = new byte[256];
        try
        {
            if (OperatingSystem.IsLinux())
            {
                // Birth time sits at 80 and modification time at 112, each a 64-bit second count
                // followed by a 32-bit nanosecond count.
                if (statx(handle, "", AT_EMPTY_PATH, StatxAuthority, bytes) != 0 || (BitConverter.ToUInt32(bytes, 0) & StatxAuthority) != StatxAuthority || !Eligible(BitConverter.ToUInt16(bytes, 28), BitConverter.ToUInt32(bytes, 16), BitConverter.ToUInt32(bytes, 20)) || (BitConverter.ToUInt16(bytes, 28) & 0b111_111_111) != 0b110_000_000) return null;
                return new TunnelConfigurationCommitProof
                {
                    Platform = "linux",
                    Device = BitConverter.ToUInt32(bytes, 136),
                    DeviceMinor = BitConverter.ToUInt32(bytes, 140),
                    Inode = BitConverter.ToUInt64(bytes, 32),
                    BirthSeconds = BitConverter.ToInt64(bytes, 80),
                    BirthNanoseconds = BitConverter.ToUInt32(bytes, 88),
                    ModifiedSeconds = BitConverter.ToInt64(bytes, 112),
                    ModifiedNanoseconds = BitConverter.ToUInt32(bytes, 120),
                    Size = BitConverter.ToInt64(bytes, 40),
                };
            }
            if (OperatingSystem.IsMacOS())
            {
                if ((RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? FstatProofArm64(handle, bytes) : FstatProof64(handle, bytes)) != 0 || !Eligible(BitConverter.ToUInt16(bytes, 4), BitConverter.ToUInt16(bytes, 6), BitConverter.ToUInt32(bytes, 16)) || (BitConverter.ToUInt16(bytes, 4) & 0b111_111_111) != 0b110_000_000) return null;
                // macOS nanosecond fields are signed 64-bit, so they are range-checked to 0
                // through 999999999 before narrowing to uint.
                var birthNanoseconds = BitConverter.ToInt64(bytes, 88); var modifiedNanoseconds = BitConverter.ToInt64(bytes, 56);
                if (birthNanoseconds < 0 || birthNanoseconds >= 1_000_000_000 || modifiedNanoseconds < 0 || modifiedNanoseconds >= 1_000_000_000) return null;
                return new TunnelConfigurationCommitProof
                {
                    Platform = "darwin",
                    Device = BitConverter.ToUInt32(bytes, 0),
                    DeviceMinor = 0,
                    Inode = BitConverter.ToUInt64(bytes, 8),
                    BirthSeconds = BitConverter.ToInt64(bytes, 80),
                    BirthNanoseconds = (uint)birthNanoseconds,
                    ModifiedSeconds = BitConverter.ToInt64(bytes, 48),
                    ModifiedNanoseconds = (uint)modifiedNanoseconds,
                    Size = BitConverter.ToInt64(bytes, 96),
                };
            }
        }
        catch (EntryPointNotFoundException) { return null; }
        catch (DllNotFoundException) { return null; }
        return null;
    }

    /// <summary>
    /// The lock is nonblocking, so another holder makes this throw rather than wait. Windows
    /// returns true without locking. allowUnsupported turns only an unsupported OS or ENOTSUP into
    /// false; every other failure throws IOException.
    /// </summary>
    internal static bool AcquireExclusiveLease(SafeFileHandle handle, bool allowUnsupported = false)
    {
        if (OperatingSystem.IsWindows()) return true;
        if (!OperatingSystem.IsLinux() && !OperatingSystem.IsMacOS())
        {
            if (allowUnsupported) return false;
            throw new IOException("Exclusive config lease is unsupported.");
        }
        if (flock(handle, LOCK_EX | LOCK_NB) == 0) return true;
        // Read right after the call, because it holds only the error of the latest SetLastError
        // P/Invoke.
        var error = Marshal.GetLastPInvokeError();
        if (allowUnsupported && error == (OperatingSystem.IsLinux() ? LINUX_ENOTSUP : DARWIN_ENOTSUP)) return false;
        throw new IOException("Exclusive config lease unavailable.");
    }

    /// <summary>
    /// Regular file type, exactly one hard link so no other name shares the inode, and owned by the
    /// current uid.
    /// </summary>
    private static bool Eligible(ushort mode, uint links, uint uid) => (mode & S_IFMT) == 0x8000 && links == 1 && uid == getuid();

    /// <summary>
    /// Constructor order differs from offset order: Uid comes from offset 20 and Links from 16.
    /// </summary>
    internal sealed record LinuxNode(ushort Mode, uint Uid, uint Links, uint Major, uint Minor, ulong Inode, ulong MountId);
}
