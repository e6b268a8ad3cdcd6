using System;
using System.Text;

namespace V2GDecoderNet.EXI
{
    /// <summary>
    /// EXI string value stored as raw bytes with its character encoding
    /// </summary>
    public class EXIString
    {
        public EXIStringType Type { get; set; }
        public byte[] Data { get; set; }
        /// <summary>
        /// Length starts as Data.Length but can be set on its own. ToString decodes only the first
        /// Length bytes.
        /// </summary>
        public int Length { get; set; }
        
        public EXIString(byte[] data, EXIStringType type = EXIStringType.UTF8)
        {
            Data = data ?? throw new ArgumentNullException(nameof(data));
            Length = data.Length;
            Type = type;
        }
        
        /// <summary>
        /// Decode the stored bytes using the string's encoding
        /// </summary>
        public override string ToString()
        {
            // Any unrecognised type falls back to UTF-8.
            return Type switch
            {
                EXIStringType.ASCII => Encoding.ASCII.GetString(Data, 0, Length),
                EXIStringType.UTF8 => Encoding.UTF8.GetString(Data, 0, Length),
                EXIStringType.UTF16 => Encoding.Unicode.GetString(Data, 0, Length),
                _ => Encoding.UTF8.GetString(Data, 0, Length)
            };
        }
    }
}
