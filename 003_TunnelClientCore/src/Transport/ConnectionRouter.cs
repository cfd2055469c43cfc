/*
 * Maps a stream identifier to a stable connection index from 0 to poolSize minus 1, using its
 * first four bytes modulo the pool size.
 */
namespace Tunnel.ClientCore.Transport;

public static class ConnectionRouter
{
    public static int GetConnectionId(Guid streamId, int poolSize)
    {
        if (poolSize <= 0)
        {
            throw new ArgumentException("Pool size must be positive", nameof(poolSize));
        }

        if (poolSize == 1)
        {
            return 0;
        }

        byte[] bytes = streamId.ToByteArray();
        int hash = BitConverter.ToInt32(bytes, 0);
        // The remainder keeps the hash's sign and stays inside the pool size, so Abs cannot
        // overflow: -7 % 3 gives -1, which becomes 1.
        return Math.Abs(hash % poolSize);
    }
}
