using System;

namespace V2GDecoderNet.EXI
{
    /// <summary>
    /// Bitstream structure - exact port of C bitstream_t
    /// bitstream_t exact structure adaptation from exibitstream.h
    /// </summary>
    public class BitstreamExact
    {
        public byte[] Data { get; set; }        // Instead of unsigned char* buf
        public int Size { get; set; }           // Instead of size_t size
        public int Position { get; set; }       // Instead of size_t pos
        public byte Buffer { get; set; }        // Instead of unsigned char buffer
        public byte Capacity { get; set; }      // Instead of unsigned char capacity
        private readonly bool _forWriting;      // Reset restores the starting Capacity, 8 or 0
        
        /// <summary>
        /// A stream built for reading starts with Capacity 0, which means no bits are buffered yet.
        /// </summary>
        public BitstreamExact(byte[] data)
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));
                
            Data = data;
            Size = data.Length;
            Position = 0;
            Buffer = 0;
            Capacity = 0;
        }
        
        public BitstreamExact(int size)
        {
            Data = new byte[size];
            Size = size;
            Position = 0;
            Buffer = 0;
            // A stream built for writing starts with Capacity 8, which means an empty byte with 8
            // free bits.
            Capacity = 8;
            _forWriting = true;
        }
        
        /// <summary>
        /// Reset bitstream to initial state
        /// </summary>
        public void Reset()
        {
            Position = 0;
            Buffer = 0;
            Capacity = (byte)(_forWriting ? 8 : 0);
        }
        
        /// <summary>
        /// Get written data as array
        /// </summary>
        public byte[] ToArray()
        {
            int actualSize = Position;
            // A Capacity below 8 means bits are still waiting in Buffer and have not been flushed
            // to Data.
            if (Capacity < 8) 
                actualSize++; // Add partial byte
            
            byte[] result = new byte[actualSize];
            Array.Copy(Data, result, Position);
            
            if (Capacity < 8 && actualSize > Position)
            {
                // The leftover bits are shifted to the top of the byte. For example, 3 bits left
                // with Capacity 5 are shifted left by 5.
                result[Position] = (byte)(Buffer << Capacity);
            }
            
            return result;
        }
    }
}
