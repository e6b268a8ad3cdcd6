/*
 * Integer result codes for EXI failures in streams, buffers, grammars, events, datatypes, string
 * values and conversions, kept as constants so that callers compare results by value. Every code
 * here is negative and none is zero. The codes are grouped in numeric bands, with gaps between
 * them. Several names also exist in EXIErrorCodesExact with other values. For example,
 * EXI_ERROR_OUT_OF_BOUNDS is -100 here and -6 there, so a result must be checked against the class
 * whose constants produced it.
 */
namespace V2GDecoderNet.EXI
{
    public static class EXIErrorCodes
    {
        /// <summary>
        /// Stream and file-handle failures use -10 to -13.
        /// </summary>
        public const int EXI_ERROR_INPUT_STREAM_EOF = -10;
        public const int EXI_ERROR_OUTPUT_STREAM_EOF = -11;
        public const int EXI_ERROR_INPUT_FILE_HANDLE = -12;
        public const int EXI_ERROR_OUTPUT_FILE = -13;
        
        /// <summary>
        /// Buffer and stack capacity limits use -100 to -106, and -102 is not assigned.
        /// </summary>
        public const int EXI_ERROR_OUT_OF_BOUNDS = -100;
        public const int EXI_ERROR_OUT_OF_STRING_BUFFER = -101;
        public const int EXI_ERROR_OUT_OF_BYTE_BUFFER = -103;
        public const int EXI_ERROR_OUT_OF_GRAMMAR_STACK = -104;
        public const int EXI_ERROR_OUT_OF_RUNTIME_GRAMMAR_STACK = -105;
        public const int EXI_ERROR_OUT_OF_QNAMES = -106;
        
        /// <summary>
        /// Lookup failures for grammar ids, events and event codes use -108 to -110, and -107 is
        /// not assigned.
        /// </summary>
        public const int EXI_ERROR_UNKOWN_GRAMMAR_ID = -108;
        public const int EXI_ERROR_UNKOWN_EVENT = -109;
        public const int EXI_ERROR_UNKOWN_EVENT_CODE = -110;
        
        /// <summary>
        /// Events that arrive where the grammar does not allow them use -111 to -128, and these
        /// codes are named mostly after EXIEvent members.
        /// </summary>
        public const int EXI_ERROR_UNEXPECTED_EVENT_LEVEL1 = -111;
        public const int EXI_ERROR_UNEXPECTED_EVENT_LEVEL2 = -112;
        public const int EXI_ERROR_UNEXPECTED_START_DOCUMENT = -113;
        public const int EXI_ERROR_UNEXPECTED_END_DOCUMENT = -114;
        public const int EXI_ERROR_UNEXPECTED_START_ELEMENT = -115;
        public const int EXI_ERROR_UNEXPECTED_START_ELEMENT_NS = -116;
        public const int EXI_ERROR_UNEXPECTED_START_ELEMENT_GENERIC = -117;
        public const int EXI_ERROR_UNEXPECTED_START_ELEMENT_GENERIC_UNDECLARED = -118;
        public const int EXI_ERROR_UNEXPECTED_END_ELEMENT = -119;
        public const int EXI_ERROR_UNEXPECTED_CHARACTERS = -120;
        public const int EXI_ERROR_UNEXPECTED_ATTRIBUTE = -121;
        public const int EXI_ERROR_UNEXPECTED_ATTRIBUTE_NS = -122;
        public const int EXI_ERROR_UNEXPECTED_ATTRIBUTE_GENERIC = -123;
        public const int EXI_ERROR_UNEXPECTED_ATTRIBUTE_GENERIC_UNDECLARED = -124;
        public const int EXI_ERROR_UNEXPECTED_ATTRIBUTE_XSI_TYPE = -125;
        public const int EXI_ERROR_UNEXPECTED_ATTRIBUTE_XSI_NIL = -126;
        public const int EXI_ERROR_UNEXPECTED_GRAMMAR_ID = -127;
        
        public const int EXI_ERROR_UNEXPECTED_ATTRIBUTE_MOVE_TO_CONTENT_RULE = -128;
        
        /// <summary>
        /// Unsupported features and values use -132 to -150, and -145 to -149 are not assigned.
        /// </summary>
        public const int EXI_UNSUPPORTED_NBIT_INTEGER_LENGTH = -132;
        public const int EXI_UNSUPPORTED_EVENT_CODE_CHARACTERISTICS = -133;
        public const int EXI_UNSUPPORTED_INTEGER_VALUE = -134;
        public const int EXI_NEGATIVE_UNSIGNED_INTEGER_VALUE = -135;
        public const int EXI_UNSUPPORTED_LIST_VALUE_TYPE = -136;
        public const int EXI_UNSUPPORTED_HEADER_COOKIE = -137;
        public const int EXI_UNSUPPORTED_HEADER_OPTIONS = -138;
        public const int EXI_UNSUPPORTED_GLOBAL_ATTRIBUTE_VALUE_TYPE = -139;
        public const int EXI_UNSUPPORTED_DATATYPE = -140;
        public const int EXI_UNSUPPORTED_STRING_VALUE_TYPE = -141;
        public const int EXI_UNSUPPORTED_INTEGER_VALUE_TYPE = -142;
        public const int EXI_UNSUPPORTED_DATETIME_TYPE = -143;
        public const int EXI_UNSUPPORTED_FRAGMENT_ELEMENT = -144;
        public const int EXI_UNSUPPORTED_GRAMMAR_LEARNING_CH = -150;
        
        /// <summary>
        /// String-value failures use -160 to -164.
        /// </summary>
        public const int EXI_ERROR_STRINGVALUES_NOT_SUPPORTED = -160;
        public const int EXI_ERROR_STRINGVALUES_OUT_OF_ENTRIES = -161;
        public const int EXI_ERROR_STRINGVALUES_OUT_OF_MEMORY = -162;
        public const int EXI_ERROR_STRINGVALUES_OUT_OF_BOUND = -163;
        public const int EXI_ERROR_STRINGVALUES_CHARACTER = -164;
        
        /// <summary>
        /// Single codes follow at -200, -300, -301 and -500, each in its own band.
        /// </summary>
        public const int EXI_ERROR_UNEXPECTED_BYTE_VALUE = -200;
        
        public const int EXI_ERROR_CONVERSION_NO_ASCII_CHARACTERS = -300;
        public const int EXI_ERROR_CONVERSION_TYPE_TO_STRING = -301;
        
        public const int EXI_DEVIANT_SUPPORT_NOT_DEPLOYED = -500;
    }
}
