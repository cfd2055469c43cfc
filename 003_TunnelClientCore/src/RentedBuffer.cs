/*
 * Wraps a buffer rented from BufferPool so that a using block returns it. Dispose returns the
 * buffer once and clears the field, so later Buffer reads throw ObjectDisposedException and
 * repeated Dispose calls do nothing.
 */
using System;

namespace Tunnel.ClientCore
{
    /// <summary>
    /// Pooled buffer returned to the pool on dispose
    /// </summary>
    public sealed class RentedBuffer : IDisposable
    {
        private byte[]? _buffer;
        private readonly bool _clearOnReturn;

        internal RentedBuffer(int minimumLength, bool clearOnReturn)
        {
            _buffer = BufferPool.Rent(minimumLength);
            _clearOnReturn = clearOnReturn;
        }

        public byte[] Buffer => _buffer ?? throw new ObjectDisposedException("RentedBuffer");

        public void Dispose()
        {
            if (_buffer != null)
            {
                BufferPool.Return(_buffer, _clearOnReturn);
                _buffer = null;
            }
        }
    }
}
