using System;

namespace V2GDecoderNet.EXI
{
    /// <summary>
    /// Bit-level input stream implementation matching the C version of the EXIficient bitstream
    /// </summary>
    public class BitInputStreamExact
    {
        private readonly BitstreamExact _stream;

        public BitInputStreamExact(byte[] buffer)
        {
            _stream = new BitstreamExact(buffer);
        }

        public BitInputStreamExact(BitstreamExact stream)
        {
            _stream = stream ?? throw new ArgumentNullException(nameof(stream));
        }

        /// <summary>
        /// Implementation of EXIficient BSReadBits function
        /// Reads numBits from the bitstream and returns as integer value
        /// Returns -1 at end of stream, matching C behavior
        /// </summary>
        public int ReadBits(int numBits)
        {
            // The result is an int, so at 32 bits a set top bit makes the value negative, and it
            // cannot be told apart from the -1 EOF return.
            if (numBits < 1 || numBits > 32)
                throw new ArgumentException("Number of bits must be between 1 and 32", nameof(numBits));

            int input = 0;
            
            while (numBits > 0)
            {
                // Need to read next byte if current buffer is empty
                if (_stream.Capacity == 0)
                {
                    // At EOF this returns -1 and drops any bits already gathered for this call.
                    if (_stream.Position >= _stream.Size)
                        return -1; // EOF
                        
                    _stream.Buffer = _stream.Data[_stream.Position++];
                    _stream.Capacity = 8;
                }
                
                // How many bits can we read from current buffer
                int bitsToRead = Math.Min(numBits, _stream.Capacity);
                
                // Extract bits from MSB side
                int mask = (255 >> (8 - bitsToRead));
                // Takes the highest unread bits: with Capacity 5 and 3 wanted, it shifts right by
                // 2 and masks with 0x07.
                int bits = (_stream.Buffer >> (_stream.Capacity - bitsToRead)) & mask;
                
                // Add to input value
                input = (input << bitsToRead) | bits;
                
                // Update capacity and numBits
                _stream.Capacity -= (byte)bitsToRead;
                numBits -= bitsToRead;
            }
            
            return input;
        }

        /// <summary>
        /// Read a single bit
        /// </summary>
        public int ReadBit()
        {
            return ReadBits(1);
        }

        /// <summary>
        /// Read N-bit unsigned integer like C read_n_bit_unsigned_integer
        /// </summary>
        public int ReadNBitUnsignedInteger(int numBits)
        {
            // A zero-width field reads nothing and yields 0, whereas ReadBits would reject 0.
            if (numBits == 0)
                return 0;
                
            return ReadBits(numBits);
        }

        /// <summary>
        /// Implementation of EXIficient BSReadUnsignedInteger64 function
        /// Reads variable-length encoded unsigned integer using 7-bit chunks
        /// </summary>
        public long ReadUnsignedInteger()
        {
            // Eight 7-bit chunks allow 56 bits; an eighth chunk throws even when it is the last
            // one.
            byte[] bitsVal = new byte[8];
            int bytesRead = 0;
            byte multibyte;
            
            // Read all bytes until continuation bit is clear
            do {
                int tmpVal = ReadBits(8);
                if (tmpVal < 0)
                    throw new InvalidOperationException("Unexpected end of stream");
                
                multibyte = (byte)tmpVal;
                bitsVal[bytesRead++] = (byte)(multibyte & 0x7F);
                
                // Safety check for length limit
                if (bytesRead >= bitsVal.Length)
                    throw new InvalidOperationException("Variable length integer too long");
                    
            } while ((multibyte & 0x80) != 0);

            // Convert 7-bit chunks to final integer, starting from the last (most significant) chunk
            long input = 0;
            // Chunks are combined last-read first, so the first octet is the least significant;
            // octets 0xAC 0x02 give (2 << 7) | 0x2C = 300.
            for (int i = bytesRead - 1; i >= 0; i--) {
                input = (input << 7) | bitsVal[i];
            }
            
            return input;
        }

        /// <summary>
        /// Implementation of EXIficient BSReadInteger64 function
        /// Uses sign+absolute encoding
        /// </summary>
        public long ReadInteger()
        {
            long unsigned = ReadUnsignedInteger();
            bool isNegative = (unsigned & 1) != 0;
            long absValue = unsigned >> 1;
            
            // Negatives are offset by one: 1 decodes to -1 and 3 to -2, the inverse of
            // BitOutputStreamExact.WriteInteger.
            return isNegative ? -(absValue + 1) : absValue;
        }

        /// <summary>
        /// Read signed 16-bit integer like C read_integer16
        /// </summary>
        public short ReadInteger16()
        {
            // Read sign bit using 1-bit unsigned integer
            bool isNegative = ReadBit() != 0;
            
            // Read unsigned magnitude
            uint unsigned = (uint)ReadUnsignedInteger();
            
            if (isNegative) {
                return (short)(-(unsigned + 1));
            } else {
                return (short)unsigned;
            }
        }

        /// <summary>
        /// Check if at end of stream
        /// </summary>
        public bool IsEndOfStream => _stream.Position >= _stream.Size && _stream.Capacity == 0;

        /// <summary>
        /// Get current position
        /// </summary>
        public int Position => _stream.Position;

        /// <summary>
        /// Get bit position within current byte (0-7)
        /// </summary>
        public int BitPosition => 8 - _stream.Capacity; // Convert from remaining capacity to bit position

        /// <summary>
        /// Get remaining bytes from current position  
        /// </summary>
        public byte[] GetRemainingBytes()
        {
            // Capacity > 0 means the last loaded byte still has unread bits, so that byte is
            // included again in whole.
            int availableBits = _stream.Capacity;
            int currentPos = Position;
            
            // If we have remaining bits in current byte, start from current byte
            if (availableBits > 0) {
                currentPos--; // Go back to the byte we're currently reading from
            }
            
            int remainingBytes = _stream.Size - currentPos;
            if (remainingBytes <= 0)
                return new byte[0];
                
            var result = new byte[remainingBytes];
            Array.Copy(_stream.Data, currentPos, result, 0, remainingBytes);
            return result;
        }
    }
}
