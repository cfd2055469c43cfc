using System.Buffers;

namespace Tunnel.ClientCore
{
    /// <summary>
    /// Shared pool of byte buffers
    /// </summary>
    public static class BufferPool
    {
        private static readonly ArrayPool<byte> _pool = ArrayPool<byte>.Shared;

        /// <summary>
        /// The returned array may be longer than minimumLength. Callers must track the length they
        /// need rather than use buffer.Length.
        /// </summary>
        public static byte[] Rent(int minimumLength)
        {
            return _pool.Rent(minimumLength);
        }

        public static void Return(byte[] buffer, bool clearArray = false)
        {
            // Null is ignored, so cleanup code can return a buffer without checking whether one
            // was rented.
            if (buffer == null)
            {
                return;
            }
            _pool.Return(buffer, clearArray);
        }

        /// <summary>
        /// Rents a buffer that is returned to the pool when disposed
        /// </summary>
        public static RentedBuffer RentScoped(int minimumLength, bool clearOnReturn = false)
        {
            // Dispose the result to return the buffer. Otherwise the array is simply never
            // returned to the pool.
            return new RentedBuffer(minimumLength, clearOnReturn);
        }
    }
}
