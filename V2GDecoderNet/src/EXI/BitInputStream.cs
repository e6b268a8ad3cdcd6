using System;

namespace V2GDecoderNet.EXI
{
    /// <summary>
    /// Bit-level input stream for reading EXI data
    /// </summary>
    public class BitInputStream
    {
        private readonly byte[] _buffer;
        private int _position;
        private int _bitPosition; // Bit position within current byte (0-7)
        private readonly int _size;

        public BitInputStream(byte[] buffer)
        {
            _buffer = buffer ?? throw new ArgumentNullException(nameof(buffer));
            _size = buffer.Length;
            _position = 0;
            _bitPosition = 0;
        }

        public int Position => _position;
        public int BitPosition => _bitPosition;
        public int Size => _size;
        public bool IsEOF => _position >= _size;

        /// <summary>
        /// Read a single bit
        /// </summary>
        public int ReadBit()
        {
            // At end of data this returns -1 rather than throwing, and leaves the position
            // unchanged.
            if (_position >= _size)
                return -1; // EOF

            // Extract bit from current byte (MSB first)
            int bit = (_buffer[_position] >> (7 - _bitPosition)) & 1;

            // Bits are consumed from the most significant end, so _bitPosition 0 reads bit 7 of
            // the byte.
            _bitPosition++;
            if (_bitPosition == 8)
            {
                _bitPosition = 0;
                _position++;
            }

            return bit;
        }

        /// <summary>
        /// Read N bits as unsigned integer
        /// </summary>
        public uint ReadBits(int numBits)
        {
            // Accepts 1 to 32 bits; the result is built MSB first, so ReadBits(3) over bits 1,0,1
            // yields 5.
            if (numBits < 1 || numBits > 32)
                throw new ArgumentException("Number of bits must be between 1 and 32", nameof(numBits));

            uint result = 0;
            for (int i = 0; i < numBits; i++)
            {
                int bit = ReadBit();
                if (bit == -1)
                    throw new EXIException(EXIErrorCodes.EXI_ERROR_INPUT_STREAM_EOF);

                result = (result << 1) | (uint)bit;
            }

            return result;
        }

        /// <summary>
        /// Read Variable Length Quantity (VLQ) encoded unsigned integer
        /// </summary>
        public uint ReadUnsignedInteger()
        {
            // Big-endian chunks: octets 0x81 0x00 give (1 << 7) | 0 = 128. Chunks beyond 32 bits
            // are shifted out of the uint silently.
            uint result = 0;
            bool hasContinuation;
            
            do
            {
                // Each octet is read byte aligned, as BitOutputStream.WriteUnsignedInteger writes
                // it; ReadByte skips the rest of a partly consumed byte.
                byte octet = ReadByte();
                hasContinuation = (octet & 0x80) != 0;
                
                // Accumulate 7 bits with the correct shift for big-endian
                result = (result << 7) | (octet & 0x7Fu);

            } while (hasContinuation);

            return result;
        }

        /// <summary>
        /// Read 32-bit signed integer using VLQ + sign encoding
        /// </summary>
        public int ReadInteger()
        {
            uint unsigned = ReadUnsignedInteger();
            // The low bit is the sign and the rest the magnitude, so 3 reads as -1 and 2 as 1;
            // this pairs with BitOutputStream.WriteInteger, not with the Exact reader.
            bool isNegative = (unsigned & 1) != 0;
            int absValue = (int)(unsigned >> 1);
            
            return isNegative ? -absValue : absValue;
        }

        /// <summary>
        /// Read byte aligned
        /// </summary>
        public byte ReadByte()
        {
            // Align to byte boundary first
            if (_bitPosition != 0)
            {
                // Any unread bits of a partly consumed byte are discarded before the byte read.
                _bitPosition = 0;
                _position++;
            }
            
            if (_position >= _size)
                throw new EXIException(EXIErrorCodes.EXI_ERROR_INPUT_STREAM_EOF);
                
            return _buffer[_position++];
        }

        /// <summary>
        /// Read bytes
        /// </summary>
        public byte[] ReadBytes(int count)
        {
            if (count < 0)
                throw new ArgumentException("Count cannot be negative", nameof(count));
                
            // Align to byte boundary first
            if (_bitPosition != 0)
            {
                _bitPosition = 0;
                _position++;
            }
            
            // A request that runs past the end throws before anything is copied, leaving the
            // position at the aligned offset.
            if (_position + count > _size)
                throw new EXIException(EXIErrorCodes.EXI_ERROR_INPUT_STREAM_EOF);
                
            byte[] result = new byte[count];
            Array.Copy(_buffer, _position, result, 0, count);
            _position += count;
            
            return result;
        }

        /// <summary>
        /// Align to next byte boundary (skip remaining bits)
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
        /// Reset stream to beginning
        /// </summary>
        public void Reset()
        {
            _position = 0;
            _bitPosition = 0;
        }

        /// <summary>
        /// Set position (for random access)
        /// </summary>
        public void SetPosition(int position, int bitPosition = 0)
        {
            // Position may equal the size, which puts the stream at EOF.
            if (position < 0 || position > _size)
                throw new ArgumentException("Position out of range", nameof(position));
            if (bitPosition < 0 || bitPosition > 7)
                throw new ArgumentException("Bit position must be 0-7", nameof(bitPosition));
                
            _position = position;
            _bitPosition = bitPosition;
        }

        /// <summary>
        /// Get remaining bytes from current position
        /// </summary>
        public int GetRemainingBytes()
        {
            int remaining = _size - _position;
            // A partly consumed byte is excluded from the count, so 10 bytes with position 3 and
            // bit offset 2 give 6.
            if (_bitPosition > 0 && remaining > 0)
                remaining--; // Current partial byte is not counted
            return Math.Max(0, remaining);
        }
    }
}
