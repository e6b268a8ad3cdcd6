using System;

namespace V2GDecoderNet.EXI
{
    /// <summary>
    /// EXI integer value with its integer type
    /// </summary>
    public class EXIInteger
    {
        public EXIIntegerType Type { get; set; }
        /// <summary>
        /// The value is stored unsigned, so the sign has to come from Type.
        /// </summary>
        public ulong Value { get; set; }
        
        public EXIInteger(EXIIntegerType type, ulong value)
        {
            Type = type;
            Value = value;
        }
    }
}
