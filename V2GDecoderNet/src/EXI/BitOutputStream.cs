using System;
using System.Collections.Generic;

namespace V2GDecoderNet.EXI
{
    /// <summary>
    /// Bit-level output stream for writing EXI data
    /// </summary>
    public class BitOutputStream
    {
        private byte[] _buffer;
        private int _position;
        private int _bitPosition; // Bit position within current byte (0-7)
        private int _capacity;

        /// <summary>
        /// The capacity is only the starting size; EnsureCapacity grows the buffer as writes need
        /// it.
        /// </summary>
        public BitOutputStream(int capacity = EXIConstants.BUFFER_SIZE)
        {
            _capacity = capacity;
            _buffer = new byte[capacity];
            _position = 0;
            _bitPosition = 0;
        }

        public int Position => _position;
        public int BitPosition => _bitPosition;
        public int Capacity => _capacity;

        /// <summary>
        /// Write a single bit
        /// </summary>
        public void WriteBit(int bit)
        {
            if (bit != 0 && bit != 1)
                throw new ArgumentException("Bit value must be 0 or 1", nameof(bit));

            // Only 1 bits are ORed in, so the buffer must hold zeros past the write point; Reset
            // clears it for that reason.
            EnsureCapacity(_position + 1);

            if (bit == 1)
            {
                _buffer[_position] |= (byte)(1 << (7 - _bitPosition));
            }

            _bitPosition++;
            if (_bitPosition == 8)
            {
                _bitPosition = 0;
                _position++;
            }
        }

        /// <summary>
        /// Write N bits from unsigned integer
        /// </summary>
        public void WriteBits(uint value, int numBits)
        {
            if (numBits < 1 || numBits > 32)
                throw new ArgumentException("Number of bits must be between 1 and 32", nameof(numBits));

            for (int i = numBits - 1; i >= 0; i--)
            {
                int bit = (int)((value >> i) & 1);
                WriteBit(bit);
            }
        }

        /// <summary>
        /// Write Variable Length Quantity (VLQ) encoded unsigned integer
        /// </summary>
        public void WriteUnsignedInteger(uint value)
        {
            // Zero needs an explicit single 0x00 octet, because the loop below would emit nothing
            // for it.
            if (value == 0)
            {
                WriteByte(0x00);
                return;
            }

            var bytes = new List<byte>();
            
            // Chunks are collected low first with the continuation flag on every one but the
            // lowest, then written high first, so the flag ends on the last octet written.
            // Example: 300 becomes 0x82 0x2C.
            while (value != 0)
            {
                byte octet = (byte)(value & 0x7F);
                value >>= 7;
                
                if (bytes.Count != 0)
                    octet |= 0x80;
                
                bytes.Add(octet);
            }
            
            // Write bytes in reverse order (most significant first)
            for (int i = bytes.Count - 1; i >= 0; i--)
            {
                WriteByte(bytes[i]);
            }
        }

        /// <summary>
        /// Write 32-bit signed integer using VLQ + sign encoding
        /// </summary>
        public void WriteInteger(int value)
        {
            uint unsigned;
            if (value < 0)
            {
                // Sign goes in the low bit: -3 becomes (3 << 1) | 1 = 7, and 5 becomes 10.
                unsigned = (uint)((-value << 1) | 1);
            }
            else
            {
                unsigned = (uint)(value << 1);
            }
            
            WriteUnsignedInteger(unsigned);
        }

        /// <summary>
        /// Write byte aligned
        /// </summary>
        public void WriteByte(byte value)
        {
            // Align to byte boundary first
            if (_bitPosition != 0)
            {
                // Writing a byte abandons the rest of a partial byte, leaving its unwritten bits
                // zero.
                _bitPosition = 0;
                _position++;
            }
            
            EnsureCapacity(_position + 1);
            _buffer[_position++] = value;
        }

        /// <summary>
        /// Write bytes
        /// </summary>
        public void WriteBytes(byte[] data)
        {
            if (data == null || data.Length == 0)
                return;
                
            // Align to byte boundary first
            if (_bitPosition != 0)
            {
                _bitPosition = 0;
                _position++;
            }
            
            // Capacity is grown before the copy so that Array.Copy stays within the buffer.
            EnsureCapacity(_position + data.Length);
            Array.Copy(data, 0, _buffer, _position, data.Length);
            _position += data.Length;
        }

        /// <summary>
        /// Align to next byte boundary (pad with zeros)
        /// </summary>
        public void AlignToByteBoundary()
        {
            if (_bitPosition != 0)
            {
                _bitPosition = 0;
                _position++;
            }
        }

        /// <summary>
        /// Get the current buffer as byte array
        /// </summary>
        public byte[] ToArray()
        {
            // A partial byte counts as a whole byte, so 2 full bytes plus 3 bits give length 3.
            int length = _position + (_bitPosition > 0 ? 1 : 0);
            var result = new byte[length];
            Array.Copy(_buffer, result, length);
            return result;
        }

        /// <summary>
        /// Get the length of data written
        /// </summary>
        public int GetLength()
        {
            return _position + (_bitPosition > 0 ? 1 : 0);
        }

        /// <summary>
        /// Reset the stream
        /// </summary>
        public void Reset()
        {
            _position = 0;
            _bitPosition = 0;
            // Clearing keeps the OR-based WriteBit correct when the buffer is reused.
            Array.Clear(_buffer, 0, _buffer.Length);
        }

        /// <summary>
        /// Ensure buffer has sufficient capacity
        /// </summary>
        private void EnsureCapacity(int requiredSize)
        {
            if (requiredSize > _capacity)
            {
                // The capacity at least doubles, so appending n bytes costs amortised O(n)
                // copying; only the completed _position bytes are carried over.
                int newCapacity = Math.Max(_capacity * 2, requiredSize);
                var newBuffer = new byte[newCapacity];
                Array.Copy(_buffer, newBuffer, _position);
                _buffer = newBuffer;
                _capacity = newCapacity;
            }
        }

        /// <summary>
        /// Get statistics about buffer usage
        /// </summary>
        public (int used, int capacity, double percentage) GetUsageStats()
        {
            int used = GetLength();
            // The percentage is of the current, possibly grown capacity, not the starting one.
            double percentage = (double)used / _capacity * 100;
            return (used, _capacity, percentage);
        }
    }
}
