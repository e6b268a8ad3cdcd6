using System;

namespace V2GDecoderNet.EXI
{
    /// <summary>
    /// Exact port of EXI data structures from C implementation
    /// projects/v2g-decoder-c/src/exi/exitypes.h
    /// </summary>

    /// <summary>
    /// EXI configuration - exact port from exitypes.h
    /// </summary>
    public class EXIConfig  
    {
        /// <summary>
        /// These enum values start at 1, so default(MemoryAllocation) and the others are not
        /// defined members.
        /// </summary>
        public enum MemoryAllocation 
        { 
            STATIC_ALLOCATION = 1, 
            DYNAMIC_ALLOCATION = 2 
        }
        
        public enum StreamType 
        { 
            BYTE_ARRAY = 1, 
            FILE_STREAM = 2 
        }
        
        public enum StringRepresentation 
        { 
            ASCII = 1, 
            UCS = 2 
        }
        
        public MemoryAllocation Memory { get; set; } = MemoryAllocation.DYNAMIC_ALLOCATION;
        public StreamType Stream { get; set; } = StreamType.BYTE_ARRAY;  
        public StringRepresentation Strings { get; set; } = StringRepresentation.UCS;
    }

    /// <summary>
    /// Exact port of EXI constants from C implementation
    /// Combining constants from multiple C headers
    /// </summary>
    public static class EXIConstants
    {
        // From exitypes.h
        public const int BITS_IN_BYTE = 8;
        /// <summary>
        /// These values repeat EXIConstantsExact, so a change to one of them has to be made in both
        /// places.
        /// </summary>
        public const int DATETIME_YEAR_OFFSET = 2000;
        public const int DATETIME_NUMBER_BITS_MONTHDAY = 9;
        public const int DATETIME_NUMBER_BITS_TIME = 17;
        public const int DATETIME_NUMBER_BITS_TIMEZONE = 11;
        public const int DATETIME_MONTH_MULTIPLICATOR = 32;
        public const int DATETIME_TIMEZONE_OFFSET_IN_MINUTES = 896;
        public const int UINT_MAX_VALUE = 65535;
        public const int FLOAT_EXPONENT_SPECIAL_VALUES = -16384;
        public const long FLOAT_MANTISSA_INFINITY = 1L;
        public const long FLOAT_MANTISSA_MINUS_INFINITY = -1L;
        public const long FLOAT_MANTISSA_NOT_A_NUMBER = 0L;
        
        // From exitypes.h
        public const int EXI_ELEMENT_STACK_SIZE = 24;
        
        // From exibuffer.h
        public const int BUFFER_SIZE = 4096;
    }

    /// <summary>
    /// EXI constants including header and stream type values
    /// </summary>
    public static class EXIConstantsExact
    {
        public const int BITS_IN_BYTE = 8;
        public const int EXI_ELEMENT_STACK_SIZE = 24;
        public const int UINT_MAX_VALUE = 65535;
        public const int DATETIME_YEAR_OFFSET = 2000;
        public const int DATETIME_NUMBER_BITS_MONTHDAY = 9;
        public const int DATETIME_NUMBER_BITS_TIME = 17;
        public const int DATETIME_NUMBER_BITS_TIMEZONE = 11;
        public const int DATETIME_MONTH_MULTIPLICATOR = 32;
        public const int DATETIME_TIMEZONE_OFFSET_IN_MINUTES = 896;
        public const int FLOAT_EXPONENT_SPECIAL_VALUES = -16384;
        public const long FLOAT_MANTISSA_INFINITY = 1L;
        public const long FLOAT_MANTISSA_MINUS_INFINITY = -1L;
        public const long FLOAT_MANTISSA_NOT_A_NUMBER = 0L;
        public const int BUFFER_SIZE = 4096;
        
        // Simple EXI header (no cookie, no options)
        public const byte EXI_HEADER_SIMPLE = 0x80;
        
        // Stream types
        public const int EXI_STREAM_BYTE_ARRAY = 0;
        public const int EXI_STREAM_FILE = 1;
    }
}
