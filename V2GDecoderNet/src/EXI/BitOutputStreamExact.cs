using System;

namespace V2GDecoderNet.EXI
{
    /// <summary>
    /// Bit-level output stream implementation matching the C version of the EXIficient bitstream
    /// </summary>
    public class BitOutputStreamExact
    {
        private readonly BitstreamExact _stream;

        public BitOutputStreamExact(int capacity = EXIConstantsExact.BUFFER_SIZE)
        {
            _stream = new BitstreamExact(capacity);
        }

        public BitOutputStreamExact(BitstreamExact stream)
        {
            _stream = stream ?? throw new ArgumentNullException(nameof(stream));
        }

        /// <summary>
        /// Implementation of EXIficient BSWriteBits function
        /// Packs bits from MSB to LSB
        /// </summary>
        public void WriteBits(int numBits, int val)
        {
            if (numBits < 1 || numBits > 32)
                throw new ArgumentException("Number of bits must be between 1 and 32", nameof(numBits));

            while (numBits > 0)
            {
                // How many bits can we write to the buffer
                int bitsToWrite = Math.Min(numBits, _stream.Capacity);
                
                // Create bit mask for the value - (1 << i) - 1
                int mask = (255 >> (8 - bitsToWrite));
                // Picks the next bitsToWrite bits below the ones already written, from the most
                // significant end.
                int buff = (val >> (numBits - bitsToWrite)) & mask;
                
                // Shift buffer left and add new bits
                _stream.Buffer = (byte)((_stream.Buffer << bitsToWrite) | buff);
                _stream.Capacity -= (byte)bitsToWrite;
                
                // If byte is full (capacity == 0), write to data array
                if (_stream.Capacity == 0)
                {
                    // The output size is fixed by the BitstreamExact; exceeding it throws rather
                    // than growing.
                    if (_stream.Position >= _stream.Size)
                        throw new InvalidOperationException("Output buffer overflow");
                        
                    _stream.Data[_stream.Position++] = _stream.Buffer;
                    _stream.Buffer = 0;
                    _stream.Capacity = 8;
                }
                
                numBits -= bitsToWrite;
            }
        }

        /// <summary>
        /// Write a single bit
        /// </summary>
        public void WriteBit(int bit)
        {
            WriteBits(1, bit);
        }

        /// <summary>
        /// Write N-bit unsigned integer like C write_n_bit_unsigned_integer
        /// </summary>
        public void WriteNBitUnsignedInteger(int numBits, int val)
        {
            if (numBits > 0)
                WriteBits(numBits, val);
        }

        /// <summary>
        /// Implementation of EXIficient BSWriteUnsignedInteger64 function
        /// Uses 7-bit chunks with continuation bit
        /// </summary>
        public void WriteUnsignedInteger(long val)
        {
            if (val < 0)
                throw new ArgumentException("Value must be non-negative", nameof(val));

            // Zero is written as one 0x00 octet, since the loop below would emit nothing for it.
            if (val == 0) {
                WriteBits(8, 0);
                return;
            }
            
            // Generate octets LSB first
            byte[] octets = new byte[10]; // Max needed for 64-bit
            int octetCount = 0;
            
            while (val > 0) {
                byte oct = (byte)(val & 0x7F);
                val >>= 7;
                if (val > 0)
                    oct |= 0x80;  // set continuation bit
                octets[octetCount++] = oct;
            }
            
            // Write bytes in generated order (least significant chunk first)
            for (int i = 0; i < octetCount; i++) {
                WriteBits(8, octets[i]);
            }
        }

        /// <summary>
        /// Implementation of EXIficient BSWriteInteger64 function
        /// Sign+absolute encoding:
        /// val >= 0: encoded = val << 1;
        /// val < 0:  encoded = ((-val - 1) << 1) | 1;
        /// </summary>
        public void WriteInteger(long val)
        {
            bool isNegative = val < 0;
            // Subtracting 1 before negating keeps long.MinValue from overflowing: -1 encodes as 1
            // and -2 as 3.
            long absValue = isNegative ? -val - 1 : val;
            long encoded = (absValue << 1) | (isNegative ? 1 : 0);
            
            WriteUnsignedInteger(encoded);
        }

        /// <summary>
        /// Flush any remaining bits and align to byte boundary
        /// Only writes a partial byte if capacity < 8
        /// </summary>
        public void Flush()
        {
            // A partial byte is left-aligned and zero-padded, so 3 pending bits 101 become 0xA0.
            if (_stream.Capacity < 8)
            {
                // Shift the pending bits to the most significant end of the octet
                byte octet = (byte)(_stream.Buffer << _stream.Capacity);
                
                if (_stream.Position >= _stream.Size)
                    throw new InvalidOperationException("Output buffer overflow");
                    
                _stream.Data[_stream.Position++] = octet;
                _stream.Buffer = 0;
                _stream.Capacity = 8;
            }
        }

        /// <summary>
        /// Get the written data as byte array
        /// </summary>
        public byte[] ToArray()
        {
            // Don't flush automatically - let caller control this
            return _stream.ToArray();
        }

        /// <summary>
        /// Get current position in bytes
        /// </summary>
        public int Position => _stream.Position;

        /// <summary>
        /// Get bit position within current byte (0-7)
        /// </summary>
        public int BitPosition => 8 - _stream.Capacity; // Convert from remaining capacity to bit position
    }
}
