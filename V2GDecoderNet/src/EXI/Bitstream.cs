using System;

namespace V2GDecoderNet.EXI
{
    /// <summary>
    /// Exact port of Bitstream structure from C implementation
    /// projects/v2g-decoder-c/src/exi/io/bitstream.h
    /// </summary>
    public class Bitstream
    {
        public byte[] Buffer { get; set; }     // BufferByteType buf
        public int Position { get; set; }      // int pos  
        public int BitPosition { get; set; }   // int bitPosition
        public int Size { get; set; }          // size_t size
        
        public Bitstream(int size = EXIConstants.BUFFER_SIZE)
        {
            Buffer = new byte[size];
            Size = size;
            Position = 0;
            BitPosition = 0;
        }
        
        public Bitstream(byte[] data)
        {
            Buffer = data ?? throw new ArgumentNullException(nameof(data));
            Size = data.Length;
            Position = 0;
            BitPosition = 0;
        }
        
        /// <summary>
        /// Reset stream position
        /// </summary>
        public void Reset()
        {
            Position = 0;
            BitPosition = 0;
        }
        
        /// <summary>
        /// Get bytes written so far
        /// </summary>
        public byte[] ToArray()
        {
            // A partly filled last byte counts as a whole byte. For example, Position 3 with
            // BitPosition 5 returns 4 bytes.
            byte[] result = new byte[Position + (BitPosition > 0 ? 1 : 0)];
            Array.Copy(Buffer, result, result.Length);
            return result;
        }
    }
}
